/*
 * Handles command-line setup at startup: arguments can save a roaming profile folder or create a
 * per-user folder beneath it, after which the application shuts down without opening a window.
 * Without such arguments, startup continues to the main window.
 */
using System;
using System.Linq;
using System.Windows;

namespace ObveVia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        const string ARG_SETPROFILEFOLDER = "setprofilefolder";
        const string ARG_CREATEPROFILEONLY = "createprofileonly";
        
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            bool bExit = false;
            // The switch is found anywhere inside an argument because IndexOf is used; each match
            // is saved in turn, so the last one wins.
            for (int i = 0; i < e.Args.Count(); i++)
            {
                if (e.Args[i].IndexOf("-" + ARG_SETPROFILEFOLDER + "=") > -1)
                {// Set roaming profile and exit
                    string profileFolder = e.Args[i].Replace("-" + ARG_SETPROFILEFOLDER + "=", "").Trim();
                    // Slashes become backslashes and one trailing backslash is dropped, e.g.
                    // "-setprofilefolder=C:/Profiles/" stores "C:\Profiles".
                    profileFolder = profileFolder.Replace("/", "\\").Trim();
                    if(profileFolder.Length > 0 && profileFolder.Substring(profileFolder.Length-1, 1) == "\\")
                        profileFolder = profileFolder.Substring(0, profileFolder.Length-1);
                    GeneralSettings gs = GeneralSettings.LoadGeneralSettings();
                    gs.RoamingEnabled = true;
                    gs.RoamingPath = profileFolder;
                    gs.Save(true);
                    bExit = true;
                }
            }

            // This loop runs after the profile folder is saved, so both switches can be combined;
            // "-createprofileonly=bob" creates RoamingPath + "\bob".
            for (int i = 0; i < e.Args.Count(); i++)
            {
                if (e.Args[i].IndexOf("-" + ARG_CREATEPROFILEONLY + "=") > -1)
                {// just create the profile folder
                    string usr = e.Args[i].Replace("-" + ARG_CREATEPROFILEONLY + "=", "").Trim();
                    GeneralSettings gs = GeneralSettings.LoadGeneralSettings();
                    System.IO.Directory.CreateDirectory(gs.RoamingPath + "\\" + usr);
                    bExit = true;
                }
            }

            // StartupUri is only set after this check, so exiting here never creates the main
            // window.
            if (bExit)
            {
                Application.Current.Shutdown();
                return;
            }
            StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        }
    }
}
