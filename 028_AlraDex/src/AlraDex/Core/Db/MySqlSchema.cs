/*
 * Plain data holders for a table description (its name, columns, primary key and named index
 * column lists) and for a report of what a schema pass changed, which can turn its flag and lists
 * into a one-line Russian summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;

namespace AlraDex.Core.Db
{
    /// <summary>Колонка таблицы: имя и определение.</summary>
    public class DbColumn
    {
        public string Name;
        public string Definition;

        public DbColumn(string name, string definition)
        {
            Name = name;
            Definition = definition;
        }
    }

    public class DbTable
    {
        public string Name;
        public List<DbColumn> Columns = new List<DbColumn>();
        public string PrimaryKey;
        /// <summary>
        /// Index name mapped to its column names.
        /// </summary>
        public Dictionary<string, string[]> Indexes = new Dictionary<string, string[]>();
    }

    public class SchemaReport
    {
        public bool DatabaseCreated;
        public List<string> TablesCreated = new List<string>();
        public List<string> ColumnsAdded = new List<string>();
        public List<string> IndexesAdded = new List<string>();
        public string Error;

        /// <summary>
        /// Ok depends only on Error; changes already recorded stay in the lists even when Error is
        /// set.
        /// </summary>
        public bool Ok => Error == null;

        public bool AnythingChanged => DatabaseCreated || TablesCreated.Count > 0 ||
                                       ColumnsAdded.Count > 0 || IndexesAdded.Count > 0;

        public string Summary()
        {
            // An error wins over any recorded changes, so a pass that changed things and then
            // failed reports only the error.
            if (Error != null)
            {
                return "Ошибка: " + Error;
            }

            if (!AnythingChanged)
            {
                return "Схема в порядке, менять ничего не пришлось.";
            }

            // Parts are joined in a fixed order and only counts are shown, for example 2 tables
            // and 3 columns give "Базу обновили: создано таблиц: 2, добавлено колонок: 3.".
            var what = new List<string>();
            if (DatabaseCreated)
            {
                what.Add("создана база");
            }

            if (TablesCreated.Count > 0)
            {
                what.Add("создано таблиц: " + TablesCreated.Count);
            }

            if (ColumnsAdded.Count > 0)
            {
                what.Add("добавлено колонок: " + ColumnsAdded.Count);
            }

            if (IndexesAdded.Count > 0)
            {
                what.Add("добавлено индексов: " + IndexesAdded.Count);
            }

            return "Базу обновили: " + string.Join(", ", what) + ".";
        }
    }
}
