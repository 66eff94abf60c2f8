using System.Collections.Generic;
using Autodesk.Revit.Config.Client.Configuration;

namespace Autodesk.Revit.Config.Client {
  public static class RevitConfigurationExtension {

    public static string GetPubNubOrigin(this RevitConfiguration configuration) {
      return configuration?.PubNub?.Origin?.Host;
    }

    static string JoinSchemeAndHost(Origin origin)
    {
      var host = origin?.Host;
      var scheme = origin?.Scheme;
      if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(scheme)) {
        return null;
      }

      return $"{scheme}://{host}";
    }

    public static string GetLafOrigin(this RevitConfiguration configuration) {
      return JoinSchemeAndHost(configuration?.Laf?.Origin);
    }

    public static string GetUpsOrigin(this RevitConfiguration configuration) {
      return JoinSchemeAndHost(configuration?.Ups?.Origin);
    }

    public static string GetForgeOrigin(this RevitConfiguration configuration) {
      return JoinSchemeAndHost(configuration?.Forge?.Origin);
    }

    public static int GetModelHistoryPageSize(this RevitConfiguration configuration) {
      // Falls back to DefaultModelHistoryPageSize when any step of the chain is null.
      return configuration?.RevitHome?.ModelHistory?.PageSize ?? RevitCloudClientSettingsWrapper.DefaultModelHistoryPageSize;
    }

    public static bool GetInsightEnabled(this RevitConfiguration configuration) {
      // Comparing with true maps a null chain to false, so Insight counts as disabled when it is
      // absent.
      return configuration?.Insight?.Enabled == true;
    }

    public static Dictionary<string, object> GetRevitAcceleratorSettings(this RevitConfiguration configuration)
    {
      return configuration?.RevitAccelerator?.Settings;
    }

    public static Dictionary<string, object> GetRevitAcceleratorHelp(this RevitConfiguration configuration) {
      return configuration?.RevitAccelerator?.Help;
    }

  }
}
