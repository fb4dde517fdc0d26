/*
 * Holds the stock settings and reads or writes them as stock.json in a base directory, with enums
 * stored by name. Load falls back to Default when the file is absent, holds invalid JSON, or
 * deserializes to null.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Albatross.App.Stock {

public sealed record StockSettings(PerfilDeDeposito Perfil = PerfilDeDeposito.Cantera, bool UsaDuenoDelMaterial = false) {
   public static StockSettings Default { get; } = new(PerfilDeDeposito.Cantera, false);
}

public static class StockSettingsStore {
   static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter()} };

   static string PathFor(string baseDirectory) => Path.Combine(baseDirectory, "stock.json");

   public static StockSettings Load(string baseDirectory) {
      var path = PathFor(baseDirectory);
      if (!File.Exists(path)) return StockSettings.Default;
      try {
         return JsonSerializer.Deserialize<StockSettings>(File.ReadAllText(path), Options) ?? StockSettings.Default;
      } catch (JsonException) {
         return StockSettings.Default;
      }
   }

   /// <summary>
   /// Unlike Load, this catches no errors, so write failures reach the caller.
   /// </summary>
   public static void Save(string baseDirectory, StockSettings settings) => File.WriteAllText(PathFor(baseDirectory), JsonSerializer.Serialize(settings, Options));
}

}
