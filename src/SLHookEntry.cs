using System;

namespace SLHook
{
    /// <summary>
    /// The class that the host calls with the settings text when the page loads the hook.
    /// </summary>
    public class SLHookEntry
    {
        public static void Start(String parameters)
        {
            Parameters hookParameters = new Parameters(parameters);
            SLHookHandler handler = new SLHookHandler(hookParameters);
            handler.Inject(hookParameters.Pid);
        }
    }
}
