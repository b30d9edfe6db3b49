namespace com.brivotix.lpmc.app.launcher
{
    using System;

    class Program
    {
        static void Main(string[] args)
        {
            // Needs at least a mode and a user name; extra arguments reach the factory through the
            // whole args array.
            if (args.Length < 2)
            {
                Console.WriteLine("Too few arguments.");
                return;
            }
            string mode = args[0];
            string username = args[1];
            try
            {
                ProcessLauncher controller = LauncherFactory.createLauncher(mode, username, args);

                if (controller != null)
                {
                    controller.launch(username);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
    }
}
