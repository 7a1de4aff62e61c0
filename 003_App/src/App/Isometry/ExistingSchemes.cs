/*
 * Stores a text marker on a view through Revit extensible storage, and builds the message and
 * report texts for scheme commands. SchemaStore finds its schema by a fixed GUID and caches it.
 * Writing builds the schema if it does not exist yet; reading never creates it and returns null
 * instead. SummaryText puts string-table pieces and name lists together, shortening long lists to
 * ShownLines entries and a remainder count.
 */
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace App.Isometry
{
    /// <summary>
    /// The marker stored on a view that records which kind of scheme it holds.
    /// </summary>
    internal static class SchemaStore
    {
        private const string SchemaName = "AlraDexSystemScheme";
        private const string FieldKind = "Kind";

        /// <summary>
        /// The same GUID is used for lookup and for building, so markers written earlier are found
        /// again.
        /// </summary>
        private static readonly System.Guid SchemaGuid = new System.Guid(StringTable.GetString102());
        private static Schema _schema;

        private static Schema GetSchema()
        {
            // A cached schema that Revit reports as invalid is looked up again rather than reused.
            if (_schema != null && _schema.IsValidObject) return _schema;
            _schema = Schema.Lookup(SchemaGuid);
            if (_schema != null && _schema.IsValidObject) return _schema;
            return null;
        }

        /// <summary>
        /// Returns any existing schema; otherwise it builds one with a single public string field.
        /// That field's name is the same string-table entry that TrySetKind and GetKind use.
        /// </summary>
        private static Schema BuildSchema()
        {
            Schema existing = GetSchema();
            if (existing != null) return existing;

            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(StringTable.GetString99());
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId(StringTable.GetString100());
            builder.AddSimpleField(StringTable.GetString21(), typeof(string)).SetDocumentation(StringTable.GetString101());
            _schema = builder.Finish();
            return _schema;
        }

        public static bool TrySetKind(View view, string sysKind)
        {
            if (view == null) return false;
            try
            {
                var entity = new Entity(BuildSchema());
                // A null kind is stored as empty, and GetKind reads empty back as null.
                entity.Set<string>(StringTable.GetString21(), sysKind ?? string.Empty);
                view.SetEntity(entity);
                return true;
            }
            catch
            {
                // Any failure gives false, including a write made outside an open transaction.
                return false;
            }
        }

        public static string GetKind(View view)
        {
            if (view == null) return null;
            try
            {
                // GetSchema is used rather than BuildSchema, so a document without the schema
                // simply reads as having no marker.
                Schema schema = GetSchema(); if (schema == null) return null;
                Entity entity = view.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return null;
                string kind = entity.Get<string>(StringTable.GetString21());
                return string.IsNullOrEmpty(kind) ? null : kind;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Message and report texts about schemes a command created, found or failed on.
    /// </summary>
    public static class SummaryText
    {
        /// <summary>
        /// Each report section lists at most this many names and then the count of the rest.
        /// </summary>
        public const int ShownLines = 20;

        public static string FormatNameList(IList<string> createdNames)
        {
            // Returns null for no names. One name is wrapped in its own pair of texts, while
            // several go through the joiner.
            if (createdNames == null || createdNames.Count == 0) return null;
            return createdNames.Count == 1
                ? StringTable.GetString105() + createdNames[0] + StringTable.GetString106()
                : StringTable.GetString103() + StringJoiner.A(createdNames, 5, null) + StringTable.GetString104();
        }

        public static string FormatLabel(string schemeName, bool taken)
        {
            string text = schemeName + StringTable.GetString107();
            if (taken) text += StringTable.GetString108();
            return text;
        }

        public static string FormatPair(
            string schemeName,
            string collidingCopy,
            string parameterName)
        {
            // A null collidingCopy selects the shorter form, which has no copy name.
            return collidingCopy == null
                ? schemeName + StringTable.GetString111() + parameterName
                : schemeName + StringTable.GetString109() + collidingCopy + StringTable.GetString110() + parameterName;
        }

        public static string BuildReport(IList<string> createdNames, IList<string> existingNames, IList<string> failedNames, IList<string> reuseNotes)
        {
            var log = new System.Text.StringBuilder();
            log.AppendLine(StringTable.GetString112() + Count(createdNames));
            log.AppendLine(StringTable.GetString113() + Count(existingNames));
            // The created and existing count lines are always written. The extra note follows only
            // when at least one of those counts is positive.
            if (Count(createdNames) + Count(existingNames) > 0) { log.AppendLine(); log.AppendLine(StringTable.GetString114()); }
            AppendSection(log, StringTable.GetString115(), failedNames);
            AppendSection(log, StringTable.GetString116(), reuseNotes);
            // TrimEnd removes the trailing newline that the last AppendLine leaves.
            return log.ToString().TrimEnd();
        }

        public static string FormatCounts(int created, int existing, int failed, int reused)
        {
            // For example, (3, 1, 0, 2) writes the created and existing parts, skips the failed
            // part and adds the reused part.
            return StringTable.GetString117() + created + StringTable.GetString118() + existing
                + (failed > 0 ? StringTable.GetString119() + failed : string.Empty)
                + (reused > 0 ? StringTable.GetString120() + reused : string.Empty);
        }

        private static void AppendSection(System.Text.StringBuilder log, string heading, IList<string> names)
        {
            // Null or empty lists add nothing, not even a heading.
            if (Count(names) == 0) return;
            log.AppendLine();
            log.AppendLine(heading + names.Count);
            foreach (string name in names.Take(ShownLines)) log.AppendLine(StringTable.GetString121() + name);
            // For example, 23 names print 20 lines and then a closing line with 3.
            if (names.Count > ShownLines) log.AppendLine(StringTable.GetString122() + (names.Count - ShownLines));
        }

        private static int Count(IList<string> items)
        {
            // Null counts as zero, so every caller may pass null lists.
            return items == null ? 0 : items.Count;
        }
    }
}
