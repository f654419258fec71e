/*
 * Constants that identify the plugin; because they are const, their values are compiled into any
 * code that uses them.
 */
namespace Apollo11Mod {
    public static class MyPluginInfo {
        public const string PLUGIN_GUID    = "alravio.apollo11mod";
        public const string PLUGIN_NAME    = "Apollo 11";
        public const string PLUGIN_VERSION = "1.0.8";
    }
}
