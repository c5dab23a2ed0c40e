namespace Advance_Dimmer.Server
{
    public static class SettingsVariables
    {
        // The names of the signal values that ApiReceiver receives.
        public static string[] inputs = { "Delta", "Theta", "Alpha", "Beta", "Gamma" };
        public static string[] conditions = { "Greater Than", "Less Than" };
    }
}
