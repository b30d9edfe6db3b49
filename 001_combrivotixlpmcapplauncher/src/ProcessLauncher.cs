namespace com.brivotix.lpmc.app.launcher
{
    /// <summary>
    /// Pairs the launcher chosen for a mode with the arguments it hands on.
    /// </summary>
    public class ProcessLauncher
    {
        private readonly ILauncher launcher;
        private readonly string appArgs;

        public ProcessLauncher(ILauncher launcher, string appArgs)
        {
            this.launcher = launcher;
            this.appArgs = appArgs;
        }

        public void launch(string username)
        {
            launcher.launch(username, appArgs);
        }
    }
}
