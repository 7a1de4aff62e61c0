/*
 * Persists an import record per Revit view as one string field in an extensible storage entity,
 * reusing or creating the schema on demand. Records are written as newline-separated key=value
 * pairs and read back tolerantly, ignoring unknown keys and unparsable values. LoadAllRecords
 * scans the document's non-template views and returns those that carry a record, sorted by view
 * name. Every public method catches exceptions and reports failure as false, null or an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using AlraDex.TableImport.Models;
using ImportRecord = ImportSourceTracking.ImportRecord;

namespace Sheets {
   /// <summary>
   /// Per-view import record storage in an extensible storage entity on the view.
   /// </summary>
   public static class ImportRecordStore
   {
      /// <summary>
      /// Cached schema, revalidated with IsValidObject on each use; a lookup by GUID comes before
      /// building, so a schema already registered with that GUID is reused.
      /// </summary>
      private static Schema _schema;
      private static readonly Guid SchemaGuid = new Guid("8B7E1E64-3A47-4E0A-9A53-5DE7F1B7C9A3");
      private const string SchemaName = "AlraDexTableImport";
      private const string FieldData = "Data";
      private const string Version = "1";

      private static Schema GetSchema()
      {
         if (_schema != null && _schema.IsValidObject)
            return _schema;
         _schema = Schema.Lookup(SchemaGuid);
         if (_schema != null && _schema.IsValidObject)
            return _schema;
         // Reached only when no schema with this GUID is registered; it gets a single string field
         // and public read and write access.
         var sb = new SchemaBuilder(SchemaGuid);
         sb.SetSchemaName(SchemaName);
         sb.SetReadAccessLevel(AccessLevel.Public);
         sb.SetWriteAccessLevel(AccessLevel.Public);
         sb.SetVendorId("ALRADEX");
         var f = sb.AddSimpleField(FieldData, typeof(string));
         f.SetDocumentation("ALRADEX table import settings (v1)");
         _schema = sb.Finish();
         return _schema;
      }

      public static bool SaveRecord(View view, ImportRecord record)
      {
         if (view == null || record == null) return false;
         try {
            var schema = GetSchema();
            // A fresh entity replaces any entity of this schema on the view, so each save rewrites
            // the whole record; outside an open transaction SetEntity throws and false is
            // returned.
            var ent = new Entity(schema);
            ent.Set<string>(FieldData, Serialize(record));
            view.SetEntity(ent);
            return true;
         }
         catch { return false; }
      }

      public static ImportRecord LoadRecord(View view)
      {
         if (view == null) return null;
         try {
            var ent = view.GetEntity(GetSchema());
            // A view without this entity yields an invalid entity, which is treated as having no
            // record.
            if (ent == null || !ent.IsValid()) return null;
            var s = ent.Get<string>(FieldData);
            if (string.IsNullOrEmpty(s)) return null;
            return Deserialize(s);
         }
         catch { return null; }
      }

      public static bool DeleteRecord(View view)
      {
         if (view == null) return false;
         try { view.DeleteEntity(GetSchema()); return true; }
         catch { return false; }
      }

      public static List<KeyValuePair<View, ImportRecord>> LoadAllRecords(Document doc)
      {
         var res = new List<KeyValuePair<View, ImportRecord>>();
         if (doc == null) return res;
         foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()) {
            if (v == null || v.IsTemplate) continue;
            var r = LoadRecord(v);
            if (r != null) res.Add(new KeyValuePair<View, ImportRecord>(v, r));
         }
         return res.OrderBy(x => x.Key.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
      }

      // Simple key=value line format using the invariant culture.
      private static string Serialize(ImportRecord r)
      {
         var inv = CultureInfo.InvariantCulture;
         // Booleans are written as 1 or 0, enums by name, doubles in round-trip form and times as
         // raw tick counts, so Deserialize can read them back in any culture.
         var parts = new System.Collections.Generic.List<string> {
            "v=" + Version,
            "fp=" + (r.FilePath ?? string.Empty),
            "sh=" + (r.SheetName ?? string.Empty),
            "ar=" + r.Area.ToString(),
            "rg=" + (r.Range ?? string.Empty),
            "vk=" + r.ViewKind.ToString(),
            "kf=" + (r.KeepFormatting ? "1" : "0"),
            "dg=" + (r.DrawGrid ? "1" : "0"),
            "sf=" + r.SizeFactor.ToString("R", inv),
            "uvs=" + (r.UseViewScale ? "1" : "0"),
            "vs=" + r.ViewScale.ToString(inv),
            "stt=" + r.SourceStampUtc.Ticks.ToString(inv),
            "ssz=" + r.SourceSize.ToString(inv),
            "imp=" + r.ImportedUtc.Ticks.ToString(inv),
            "own=" + (r.OwnMarked ? "1" : "0"),
         };
         return string.Join("\n", parts);
      }

      private static ImportRecord Deserialize(string text)
      {
         var inv = CultureInfo.InvariantCulture;
         var r = new ImportRecord();
         // The v line matches no case below and is ignored along with any other unknown key.
         var lines = text.Split('\n');
         foreach (var ln in lines) {
            int eq = ln.IndexOf('=');
            // Only the first '=' splits, so "fp=C:\a=b.xlsx" gives key fp and value "C:\a=b.xlsx";
            // lines with no key before '=' are skipped.
            if (eq <= 0) continue;
            var k = ln.Substring(0, eq);
            var v = ln.Substring(eq + 1);
            switch (k) {
               case "fp": r.FilePath = v; break;
               case "sh": r.SheetName = v; break;
               case "rg": r.Range = v; break;
               case "ar":
                  // Enum.IsDefined keeps Parse from throwing; an unknown name leaves the default
                  // value.
                  if (Enum.IsDefined(typeof(ImportArea), v)) r.Area = (ImportArea)Enum.Parse(typeof(ImportArea), v);
                  break;
               case "vk":
                  if (Enum.IsDefined(typeof(ImportViewKind), v)) r.ViewKind = (ImportViewKind)Enum.Parse(typeof(ImportViewKind), v);
                  break;
               case "kf": r.KeepFormatting = v == "1"; break;
               case "dg": r.DrawGrid = v == "1"; break;
               case "sf":
                  double dd;
                  // Unparsable or non-positive factors and scales keep the defaults of 1.0 and
                  // 100.
                  if (double.TryParse(v, NumberStyles.Float, inv, out dd) && dd > 0) r.SizeFactor = dd;
                  break;
               case "uvs": r.UseViewScale = v == "1"; break;
               case "vs":
                  int vs;
                  if (int.TryParse(v, NumberStyles.Integer, inv, out vs) && vs > 0) r.ViewScale = vs;
                  break;
               case "stt":
                  long tt;
                  // A stamp written from DateTime.MinValue has zero ticks and fails the check,
                  // leaving the default DateTime, which has the same tick value.
                  if (long.TryParse(v, NumberStyles.Integer, inv, out tt) && tt > 0) r.SourceStampUtc = new DateTime(tt, DateTimeKind.Utc);
                  break;
               case "ssz":
                  long ssz;
                  // Any parsed size is accepted, including the 0 stamped for a missing file.
                  if (long.TryParse(v, NumberStyles.Integer, inv, out ssz)) r.SourceSize = ssz;
                  break;
               case "imp":
                  long ti;
                  if (long.TryParse(v, NumberStyles.Integer, inv, out ti) && ti > 0) r.ImportedUtc = new DateTime(ti, DateTimeKind.Utc);
                  break;
               case "own": r.OwnMarked = v == "1"; break;
            }
         }
         return r;
      }
   }
}
