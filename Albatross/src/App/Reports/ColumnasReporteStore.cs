/*
 * Stores which report columns are visible as a JSON map from each column's Clave to its Visible
 * flag, in a fixed file under the settings directory; Cargar reads it back and Guardar overwrites
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Albatross.App.ViewModels;

namespace Albatross.App.Reports {

public static class ColumnasReporteStore {
   static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
   const string FileName = "reportes-columnas.json";

   public static Dictionary<string, bool> Cargar(string settingsDirectory) {
      var path = Path.Combine(settingsDirectory, FileName);
      if (!File.Exists(path)) return new Dictionary<string, bool>();
      try {
         // A missing, malformed or unreadable file, or a JSON null, all give an empty map.
         return JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(path), JsonOptions) ?? new Dictionary<string, bool>();
      } catch (Exception e) when (e is JsonException or IOException) {
         return new Dictionary<string, bool>();
      }
   }

   public static void Guardar(string settingsDirectory, IEnumerable<ColumnaReporte> columnas) {
      try {
         // Clave values must be unique, since ToDictionary throws on a repeated key and only write
         // failures are ignored.
         var persistido = columnas.ToDictionary(c => c.Clave, c => c.Visible);
         File.WriteAllText(Path.Combine(settingsDirectory, FileName), JsonSerializer.Serialize(persistido, JsonOptions));
      } catch (IOException) { }
   }
}

}
