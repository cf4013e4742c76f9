using SynthEditCli;

namespace Elsavex.Helpers
{
    // The filters ShowProperties puts on a module's plugs and parameters.
    public static class PropertiesPaneHelper
    {
        // Input plugs that carry a value (audio carries none) and are not wired.
        public static bool FilterPropertyPlugs(object item) => item is PlugViewModel plug && plug.Input && !plug.Wired && plug.Datatype != "audio";

        public static bool FilterParameters(object item) => item is ParameterViewModel parameter && !parameter.Hidden;
    }
}
