namespace com.brivotix.lpmc.app.launcher
{
    public interface ILauncher
    {
        /// <summary>
        /// username selects whose session is used; appArgs is a space-separated list handed on to
        /// the started program.
        /// </summary>
        void launch(string username, string appArgs);
    }
}
