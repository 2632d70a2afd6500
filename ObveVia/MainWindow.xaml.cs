/*
 * Lets the user enter credentials for the Groupwise and Google calendar accounts, fetch each
 * side's calendar list, define named links that pair one calendar from each side, and synchronize
 * one link or every active link. Window_Loaded loads the saved general settings into the controls
 * and fills the link list. Selecting a different link first saves the one being left through
 * UpdateConfigurationSet and then loads the new one. The generalSettings field keeps the values
 * that this screen does not edit, and CreateSettings merges them with the current control values.
 * The handleSelectionChange flag mutes lbStepList_SelectionChanged during changes made by code,
 * and updateSJCL rewrites a per-user .sjcl file that lists the active links as command lines.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalendarSyncUtil;
using ConsoleWriter;
using GroupWiseApi;
using GoogleDataApi;
using Information;
using System.IO;
using Synchronizer;

namespace ObveVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// CreateSettings falls back to this port when the port box does not parse as a number, so
        /// "abc" is saved as 1677.
        /// </summary>
        private const int GW_DEFAULT_PORT = 1677;
        /// <summary>
        /// Grey placeholder shown in the server box while gwAutoDetect is true; the placeholder
        /// text itself is never sent or saved, because an empty server is used instead.
        /// </summary>
        private const string GW_AUTODETECT_TEXT = "(Autodetected)";
        
        /// <summary>
        /// When false, the next lbStepList_SelectionChanged call does nothing except set it back to
        /// true, so a selection change made by code is skipped exactly once.
        /// </summary>
        bool handleSelectionChange = true;
        /// <summary>
        /// True while the server box shows the placeholder; then bGwRetrieve_Click, CreateSettings
        /// and the saved settings all use an empty server string.
        /// </summary>
        bool gwAutoDetect = true;
        /// <summary>
        /// Cached height of one list row; 0.0 means not measured yet, and getItemHeight fills it
        /// the first time a row container exists.
        /// </summary>
        double itemHeight = 0.0;

        /// <summary>
        /// Default settings used until Window_Loaded replaces them through PopulateSettings;
        /// bSettings_Click later replaces them with whatever the settings dialog returns.
        /// </summary>
        GeneralSettings generalSettings = new GeneralSettings("", "", "", 0, "", "", null, null, false, false, "", "", "", 1, 5);
        
        public MainWindow()
        {            
            // Runs before InitializeComponent so that any Windows Forms UI created by this process
            // is drawn with visual styles.
            System.Windows.Forms.Application.EnableVisualStyles();
            InitializeComponent();
        }

        /// <summary>
        /// The order matters: the Config folder must exist before settings are read, and the
        /// retrieve buttons are enabled only after the login fields have been filled. Any failure
        /// here is fatal and shuts the application down.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {                
                ConsoleWriter.CWriter.Write("UI", "Starting ObveVia");
                SetVersion();
                CheckConfigFolder();
                PopulateSettings(GeneralSettings.LoadGeneralSettings());
                PopulateConfigurationList();
                UpdateGdRetrieveEnabled();
                UpdateGwRetrieveEnabled();
            }
            catch (SyncJobException se)
            {
                // A SyncJobException carries a user-facing FriendlyMessage; the details are left
                // to the log file.
                string message = se.FriendlyMessage + "\n\nPlease check sync.log for detailed information";
                MessageBox.Show(message, "Problem during loading of Window", MessageBoxButton.OK, MessageBoxImage.Hand);
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged through CWriter and shown in full before
                // shutdown.
                string message = "Exception caught in Window_Loaded\n\n" + ex.ToString();
                CWriter.Write("UI", message);
                MessageBox.Show(message, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                System.Windows.Application.Current.Shutdown();
            }
            
        }

        /// <summary>
        /// Rebuilds lbStepList from the stored configuration set names. The rebuilt list has no
        /// selection, so a caller that needs one must set it afterwards.
        /// </summary>
        private void PopulateConfigurationList()
        {
            try
            {
                // Clearing removes the selected item and raises SelectionChanged; with the flag
                // false, that event does not save the current fields under the removed name.
                handleSelectionChange = false;
                lbStepList.Items.Clear();
                List<string> configurationSets = ConfigurationSet.GetConfigurationSets();
                foreach (string cs in configurationSets)
                {
                    lbStepList.Items.Add(cs);
                }
                // Set explicitly as well, because Clear resets the flag only when a selection
                // existed to remove.
                handleSelectionChange = true;
                // The button is only ever enabled here; an empty list leaves it in its previous
                // state.
                if (lbStepList.Items.Count > 0)
                    bSyncAll.IsEnabled = true;
            }
            catch (SyncJobException se)    
            {
                MessageBox.Show(se.FriendlyMessage, "Error while retrieving Configuration List"
                   , MessageBoxButton.OK, MessageBoxImage.Hand);

            }
        }

        void SetVersion()
        {
            // First, determine version of kernel assembly.
            foreach (System.Reflection.AssemblyName a in System.Windows.Application.ResourceAssembly.GetReferencedAssemblies())
            {
                 if (a.Name == "ValnoVanCalendar")
                      a.Version.ToString();
            }

            tbVersion.Text = "v" + System.Windows.Application.ResourceAssembly.GetName().Version.ToString();

        }

        private void cbActive_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// A link may be checked as active only when both calendar lists have a selection;
        /// otherwise the tick is undone at once.
        /// </summary>
        private void cbActive_Click(object sender, RoutedEventArgs e)
        {
            // Both groupwise and google should be chosen before the link can be made active
            if ((bool)cbActive.IsChecked)
            {
                if ((lbGoogle.SelectedIndex == -1) || (lbGroupwise.SelectedIndex == -1))
                {
                    MessageBox.Show("Both a Google calendar and Groupwise calendar should be selected before making this link active.", "Invalid Configuration", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    cbActive.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Connects with the credentials on screen, replaces the Groupwise list with the returned
        /// catalog and tries to restore the previous selection by its text. The server is sent
        /// empty while autodetect is on, and the last argument is the inverse of the
        /// include-invites box.
        /// </summary>
        private void bGwRetrieve_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The finally block below restores the arrow cursor on every exit path, including
                // login and port errors.
                Mouse.SetCursor(System.Windows.Input.Cursors.Wait);
                try
                {
                    GroupwiseConnector GWC = new GroupwiseConnector();
                    GroupWiseApi.GroupwiseCalendarHandler gch = GWC.ConnectCalendar(
                            gwAutoDetect ? "" : tbGwServer.Text.Trim(),
                            int.Parse(tbGwPort.Text.Trim()),
                            tbGwLogin.Text.Trim(),
                            pbGwPassword.Password,
                            !cbIncludeInvites.IsChecked.Value);
                    // The selected text is captured before Clear, since clearing drops the
                    // selection; if the new catalog no longer contains that text, nothing ends up
                    // selected.
                    string curItem = (lbGroupwise.SelectedItem != null) ? lbGroupwise.SelectedValue.ToString() : "";
                    lbGroupwise.Items.Clear();
                    foreach (string ci in gch.GetItemCatalog())
                    {
                        lbGroupwise.Items.Add(ci);
                    }
                    if (curItem.Length > 0)
                        lbGroupwise.SelectedItem = curItem;
                }
                catch (System.Runtime.InteropServices.COMException ce)
                {
                    MessageBox.Show("Error while logging in:\n" + ce.Message, "Groupwise Login", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                catch (Exception pe) when (pe is FormatException || pe is OverflowException)
                {
                    // FormatException covers text that is not a number and OverflowException
                    // covers numbers beyond the int range, such as "99999999999"; the port box is
                    // then focused with its text selected.
                    MessageBox.Show("Invalid port number specified!\n", "Groupwise Login", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    tbGwPort.SelectAll();
                    tbGwPort.Focus();
                }
            }
            finally
            {
                Mouse.SetCursor(System.Windows.Input.Cursors.Arrow);
            }
        }

        /// <summary>
        /// Fetches the Google calendar list for the login on screen. A non-blank login without "@"
        /// is refused before any connection is made; a blank login skips that check, although the
        /// button is disabled while the field is empty.
        /// </summary>
        private void bGdRetrieve_Click(object sender, RoutedEventArgs e)
        {            
            if (!tbGdLogin.Text.Contains("@") && tbGdLogin.Text.Trim().Length > 0)
            {
                MessageBox.Show("Google Calendar login ID should be an e-mail address", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                tbGdLogin.Focus();
                return;
            }
            try
            {
                Mouse.SetCursor(System.Windows.Input.Cursors.Wait);
                // The proxy credentials come from generalSettings because they are edited in the
                // settings dialog, not on this screen.
                GoogleDataConnector GDC = new GoogleDataConnector(generalSettings.ProxyUsername, generalSettings.ProxyPassword);
                GoogleCalendarHandler GCH = GDC.ConnectCalendar(tbGdLogin.Text.Trim(),
                    generalSettings.RoamingEnabled ? generalSettings.RoamingPath + "\\" + generalSettings.GwUsername
                    : (ApplicationPath() + "\\Config\\"));
                // Same save-and-restore of the selection as in bGwRetrieve_Click.
                string curItem = (lbGoogle.SelectedItem != null) ? lbGoogle.SelectedValue.ToString() : "";
                lbGoogle.Items.Clear();
                foreach (string ci in GCH.GetItemCatalog())
                {
                    lbGoogle.Items.Add(ci);
                }
                if (curItem.Length > 0)
                    lbGoogle.SelectedItem = curItem;

            }
            catch (Google.GData.Client.GDataRequestException GDRe)
            {
                // The inner exception usually holds the underlying cause, so its message is shown
                // when one exists.
                Exception ex = GDRe.InnerException != null ? GDRe.InnerException : GDRe;
                MessageBox.Show("Error while logging in:\n" + ex.Message, "Google Login", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            catch (Exception ex)
            {
                // Any other failure is shown with its stack trace and leaves the list as it was
                // left at that point.
                MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "Error while retrieving Google Data", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                Mouse.SetCursor(System.Windows.Input.Cursors.Arrow);
            }
        }

        private void tbGdLogin_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateGdRetrieveEnabled();
        }

        /// <summary>
        /// The null check covers calls that arrive while InitializeComponent is still building the
        /// window and the button does not exist yet.
        /// </summary>
        private void UpdateGdRetrieveEnabled()
        {
            if (bGdRetrieve != null)
            {
                bGdRetrieve.IsEnabled = tbGdLogin.Text.Length > 0;
            }
        }

        /// <summary>
        /// Besides enabling the Groupwise retrieve button, this refreshes the license line from the
        /// trimmed, lower-cased login and shows the buy link only when that login is not licensed.
        /// </summary>
        private void UpdateGwRetrieveEnabled()
        {
            if (bGwRetrieve != null)
            {
                // Groupwise item enabling on the username and password
                bGwRetrieve.IsEnabled = tbGwLogin.Text.Trim().Length > 0 && pbGwPassword.Password.Length > 0;
                
            }

            // With an empty login, the license text and the buy link keep their previous state.
            if (tbGwLogin.Text.Trim().Length > 0)
            {
                tbLicense.Text = "Licensed to: " + SyncApplicationBase.GetLicenseInfo(tbGwLogin.Text.Trim().ToLower(), Program.appid);

                if (SyncApplicationBase.IsLicensed(tbGwLogin.Text.Trim().ToLower(), Program.appid))
                    tbBuyNow.Visibility = Visibility.Collapsed;
                else
                    tbBuyNow.Visibility = Visibility.Visible;
            }

            // Runs last so that a domain-wide license overrides the per-user text and always hides
            // the buy link.
            CheckDomainLicense();
        }

        private void CheckDomainLicense()
        {
            if (SyncApplicationBase.IsDelayedLicensed(Program.appid))
            {
                tbLicense.Text = "Licensed to: " + SyncApplicationBase.GetDomainLicenseInfo(Program.appid);
                tbBuyNow.Visibility = Visibility.Collapsed;
            }
        }

        private void pbGdPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            UpdateGdRetrieveEnabled();
        }

        /// <summary>
        /// Saves the current link first and creates a new one only if that save accepted the
        /// current name. The new name is the first free "LinkN": with Link1 and Link2 taken it is
        /// Link3, and with Link1 to Link999 all taken the loop stops on Link1000 without testing
        /// it.
        /// </summary>
        private void bAddLink_Click(object sender, RoutedEventArgs e)
        {
            if (UpdateConfigurationSet(((string)lbStepList.SelectedItem), tbLinkName.Text.Trim()))
            {
                string newname = "Link1";
                for (int i = 1; (i < 1000) && lbStepList.Items.Contains(newname); i++, newname = string.Format("Link{0}", i))
                { }
                ConfigurationSet.CreateConfigurationSet(newname);
                // The fields are filled before the list is rebuilt. The rebuilt list has no
                // selection, so the selection that follows only loads the new set and saves
                // nothing under an old name.
                PopulateConfigurationSet(new ConfigurationSet(newname));                
                PopulateConfigurationList();
                lbStepList.SelectedItem = newname;
            }
        }

        private void lbGoogle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            reDrawArrow();
        }

        private void lbGroupwise_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            reDrawArrow();
        }

        /// <summary>
        /// Positions three line shapes that connect the selected rows of the two lists.
        /// SyncConnector1 runs horizontally at the Google row, SyncConnector3 at the Groupwise row,
        /// and SyncConnector2 joins the two rows. A row's y is (SelectedIndex − scroll offset) ×
        /// itemHeight + 7: with a row height of 16, index 5 and an offset of 2, that gives 3 × 16 +
        /// 7 = 55.
        /// </summary>
        private void reDrawArrow()
        {
            double lineOffset = 7.0;
            // This local shadows the field of the same name; getItemHeight keeps the cached value
            // in the field.
            double itemHeight = getItemHeight();
            // A one-on, one-off dash pattern marks a line whose selected row is scrolled out of
            // view.
            DoubleCollection Dashed = new DoubleCollection();
            Dashed.Add(1.0);
            Dashed.Add(1.0);

            // ContainerFromIndex returns null when the list is empty or its rows have not been
            // generated; then no line is moved, and the Google side is not computed either.
            ListBoxItem rightLbi = lbGroupwise.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
            if (rightLbi != null)
            {
                VirtualizingStackPanel rightVSP = VisualTreeHelper.GetParent(rightLbi) as VirtualizingStackPanel;
                // The viewport height and vertical offset of a VirtualizingStackPanel count rows
                // here, which is why they are combined directly with SelectedIndex.
                int rightRows = (int)rightVSP.ViewportHeight;
                int rightSelection = (lbGroupwise.SelectedIndex - (int)rightVSP.VerticalOffset);
                // A selection above the visible rows, or no selection at all (index −1), is pinned
                // to row 0; a selection below them is pinned to the last visible row. Both cases
                // draw the line dashed.
                if (rightSelection < 0 || rightSelection > rightRows)
                {
                    rightSelection = rightSelection < 0 ? 0 : rightRows;
                    SyncConnector3.StrokeDashOffset = 1.0;
                    SyncConnector3.StrokeDashArray = Dashed;
                }
                else
                {
                    SyncConnector3.StrokeDashArray = null;
                }
                SyncConnector2.Y2 = rightSelection * itemHeight + lineOffset;
                SyncConnector3.Y1 = rightSelection * itemHeight + lineOffset;
                SyncConnector3.Y2 = rightSelection * itemHeight + lineOffset;

                ListBoxItem leftLbi = lbGoogle.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
                if (leftLbi != null)
                {
                    VirtualizingStackPanel leftVSP = VisualTreeHelper.GetParent(leftLbi) as VirtualizingStackPanel;
                    int leftRows = (int)leftVSP.ViewportHeight;
                    int leftSelection = (lbGoogle.SelectedIndex - (int)leftVSP.VerticalOffset);
                    if (leftSelection < 0 || leftSelection > leftRows)
                    {
                        leftSelection = leftSelection < 0 ? 0 : leftRows;
                        SyncConnector1.StrokeDashOffset = 1.0;
                        SyncConnector1.StrokeDashArray = Dashed;
                    }
                    else
                    {
                        SyncConnector1.StrokeDashArray = null;
                    }
                    SyncConnector1.Y1 = leftSelection * itemHeight + lineOffset;
                    SyncConnector1.Y2 = leftSelection * itemHeight + lineOffset;
                    SyncConnector2.Y1 = leftSelection * itemHeight + lineOffset;
                }
            }

            // Visibility is decided separately from position: the lines are hidden unless both
            // lists have a selection.
            InvisibleWhenNothingSelected();

        }

        /// <summary>
        /// Measures the row height once and then returns the cached value. UpdateLayout forces
        /// containers to be generated first, and the Groupwise list is preferred. While both lists
        /// are empty the result stays 0, so every line sits at y = 7 and the next call measures
        /// again.
        /// </summary>
        private double getItemHeight()
        {
            if (itemHeight == 0.0)
            {
                lbGoogle.UpdateLayout();
                lbGroupwise.UpdateLayout();
                if (lbGroupwise.ItemContainerGenerator.ContainerFromIndex(0) != null)
                {
                    itemHeight = ((ListBoxItem)lbGroupwise.ItemContainerGenerator.ContainerFromIndex(0)).ActualHeight;
                }
                else if (lbGoogle.ItemContainerGenerator.ContainerFromIndex(0) != null)
                {
                    itemHeight = ((ListBoxItem)lbGoogle.ItemContainerGenerator.ContainerFromIndex(0)).ActualHeight;
                }
            }
            return itemHeight;
        }

        private void InvisibleWhenNothingSelected()
        {

            // Both sides must be selected before the connector lines are shown and before a single
            // link can be synchronized.
            bool yes = (lbGroupwise.SelectedIndex != -1) && (lbGoogle.SelectedIndex != -1);
            
            ConnectorVisible(yes);

            // Also enable/disable the sync button
            bSyncThis.IsEnabled = yes;
        }

        /// <summary>
        /// Closing is refused while the all-links progress bar sits between 0 and its maximum,
        /// which is the case only during a Sync All run. Otherwise the current link, the general
        /// settings and the .sjcl file are saved; a save error is shown, but the window still
        /// closes.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (pbAll.Value < pbAll.Maximum && pbAll.Value > 0) {
                MessageBox.Show("There as a synchronization in progress. Please wait until the synchronization has completed.",
                                "Please wait", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                e.Cancel = true;
                return;
            }
            try
            {
                // Save the current configuration set
                if (lbStepList.SelectedItem != null)
                    UpdateConfigurationSet((string)lbStepList.SelectedItem, tbLinkName.Text.Trim());

                // Save the general settings
                GeneralSettings gs = CreateSettings();
                gs.Save(false);

                // Create/Update the launch sjcl file
                updateSJCL();
            }
            catch (SyncJobException sje)
            {
                sje.ShowException("Error while closing ValnoVan");
            }
        }

        // Create a GeneralSettings object that contains all of the settings in the current screen
        private GeneralSettings CreateSettings()
        {
            // GwCalendars & GdCalendars can be derived from the listboxes
            List<string> GwCalendars = new List<string>();
            // Both calendar lists are saved in full, not just their selected items, so the next
            // start can fill them without connecting.
            List<string> GdCalendars = new List<string>();

            // Add the listbox items to the lists
            foreach (string item in lbGoogle.Items)
            {
                GdCalendars.Add(item);
            }
            foreach (string item in lbGroupwise.Items)
            {
                GwCalendars.Add(item);
            }

            GeneralSettings gs = null;

            // The day range is not shown on this screen, so it is carried over unchanged from
            // generalSettings.
            int pastDays = generalSettings.PastDays;
            int futureDays = generalSettings.FutureDays;

            try
            {
                // Only a FormatException from the port text falls back to the default port; an
                // out-of-range port reaches the general catch and is rethrown as a
                // SyncJobException.
                gs = new GeneralSettings(
                    tbGwLogin.Text, pbGwPassword.Password,
                    (gwAutoDetect ? "" : tbGwServer.Text),
                    int.Parse(tbGwPort.Text),                                    
                    tbGdLogin.Text, "",
                    GwCalendars, GdCalendars,
                    generalSettings.ScheduleEnabled,
                    generalSettings.RoamingEnabled, generalSettings.RoamingPath,
                    generalSettings.ProxyUsername, generalSettings.ProxyPassword,
                    pastDays, futureDays
                    );
            }
            catch (FormatException)
            {
                gs = new GeneralSettings(
                    tbGwLogin.Text, pbGwPassword.Password,
                    (gwAutoDetect ? "" : tbGwServer.Text),
                    GW_DEFAULT_PORT,
                    tbGdLogin.Text, "",
                    GwCalendars, GdCalendars,
                    generalSettings.ScheduleEnabled,
                    generalSettings.RoamingEnabled, generalSettings.RoamingPath,
                    generalSettings.ProxyUsername, generalSettings.ProxyPassword,
                    pastDays, futureDays
                    );
            }
            catch (Exception exc)
            {
                throw new SyncJobException(exc, "Error while creating settings!");
            }
            return gs;
        }

        /// <summary>
        /// Makes gs the new generalSettings and copies its fields into the controls. Items are
        /// appended without clearing the lists, which fits its single call at load time.
        /// </summary>
        private void PopulateSettings(GeneralSettings gs)
        {
            generalSettings = gs;

            tbGwLogin.Text = gs.GwUsername;
            pbGwPassword.Password = gs.GwPassword;
            tbGwServer.Text = gs.GwServer;
            tbGdLogin.Text = gs.GdUsername;
            // Called directly so that an empty saved server turns into the grey placeholder and
            // sets gwAutoDetect, just as leaving the box empty would.
            tbGwServer_LostFocus(null, null);

            // Populate the calendar lists.
            foreach (string calendar in gs.GwCalendars)
            {
                lbGroupwise.Items.Add(calendar);
            }
            foreach (string calendar in gs.GdCalendars)
            {
                lbGoogle.Items.Add(calendar);
            }

            tbGwPort.Text = gs.GwPort.ToString();
        }

        /// <summary>
        /// Shows a stored link in the editor. Each calendar is selected by its text only if that
        /// text is already in the retrieved list; a missing calendar clears the selection and
        /// unchecks Active on screen. The file itself changes only at the next
        /// UpdateConfigurationSet.
        /// </summary>
        private void PopulateConfigurationSet(ConfigurationSet cs)
        {
            try
            {
                if (cs != null)
                {
                    tbLinkName.Text = cs.Name;
                    cbActive.IsChecked = cs.IsActive;
                    cbIncludeInvites.IsChecked = cs.GwIncludeInvites;
                    cbMerge.IsChecked = cs.GwMerge;
                    
                    // A calendar stored by a link may not appear in the current catalog, for
                    // example if it was renamed on the server; in that case the link cannot be
                    // shown as connected.
                    if(lbGroupwise.Items.Contains(cs.GwCalendar))
                        lbGroupwise.SelectedItem = cs.GwCalendar;
                    else
                        lbGroupwise.SelectedIndex = -1;

                    if (lbGoogle.Items.Contains(cs.GdCalendar))
                        lbGoogle.SelectedItem = cs.GdCalendar;
                    else
                        lbGoogle.SelectedIndex = -1;

                }
                // Both should be selected, otherwise there can't be a link, and thus no active link.
                if ((lbGoogle.SelectedIndex == -1) || (lbGroupwise.SelectedIndex == -1))
                {
                    ConnectorVisible(false);
                    cbActive.IsChecked = false;
                }
                else
                {
                    ConnectorVisible(true);
                }

                cbSyncParticipants.IsChecked = cs.GdSyncParticipants;
                // The include-invites box is usable only while participant sync is checked, the
                // same rule the two cbSyncParticipants handlers keep.
                cbIncludeInvites.IsEnabled = cbSyncParticipants.IsChecked.Value;

            }
            catch (SyncJobException sje)
            {
                sje.ShowException("Error while populating dialog");
            }

        }

        /// <summary>
        /// Hidden, unlike Collapsed, keeps the lines' layout space, so showing them again does not
        /// move other elements.
        /// </summary>
        private void ConnectorVisible(bool yes)
        {
            if (!yes)
            {
                SyncConnector1.Visibility = System.Windows.Visibility.Hidden;
                SyncConnector2.Visibility = System.Windows.Visibility.Hidden;
                SyncConnector3.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                SyncConnector1.Visibility = System.Windows.Visibility.Visible;
                SyncConnector2.Visibility = System.Windows.Visibility.Visible;
                SyncConnector3.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// When the user picks another link, the link being left is saved under the name currently
        /// in tbLinkName, and then the picked link is loaded. If nothing is selected afterwards,
        /// index 0 is selected, which runs this handler again with that item.
        /// </summary>
        private void lbStepList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (handleSelectionChange)
            {
                gbConfiguration.IsEnabled = true;
                // Read before PopulateConfigurationSet overwrites the name box with the newly
                // selected link's name.
                string newname = tbLinkName.Text.Trim();
                if (e.RemovedItems.Count > 0)
                {
                    try
                    {
                        UpdateConfigurationSet(((string)e.RemovedItems[0]), newname);
                    }
                    catch (SyncJobException sje)
                    {
                        sje.ShowException("Error while updating configuration set");
                    }
                }
                if (lbStepList.SelectedItem != null)
                {
                    try
                    {
                        ConfigurationSet cs = ConfigurationSet.LoadConfigurationSet((string)lbStepList.SelectedItem);
                        PopulateConfigurationSet(cs);
                        // CreateSettings supplies the user names on screen, which together with
                        // the link's calendars identify the sync state file.
                        SetLastSyncDates(CreateSettings(), cs);
                    }
                    catch (SyncJobException sje)
                    {
                        sje.ShowException("Error while loading configuration set");
                    }
                }
                else
                {
                    lbStepList.SelectedIndex = 0;
                }
            }
            else
            {
                handleSelectionChange = true;
            }

            if (lbStepList.Items.Count > 0)
                bSyncAll.IsEnabled = true;

        }

        /// <summary>
        /// After confirmation, deletes the stored set and rebuilds the list. The suppressed Clear
        /// inside PopulateConfigurationList keeps the selection handler from saving the deleted
        /// link again under its old name.
        /// </summary>
        private void bDeleteLink_Click(object sender, RoutedEventArgs e)
        {
            if (lbStepList.SelectedIndex > -1)
            {
                MessageBoxResult answer = MessageBox.Show("Link \"" + (string)lbStepList.SelectedItem + "\" will be permanently deleted\n\nAre you sure?",
                    "Delete Link", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (answer == MessageBoxResult.Yes)
                {
                    ConfigurationSet.DeleteConfigurationSet((string)lbStepList.SelectedItem);
                    PopulateConfigurationList();
                }
            }
        }

        /// <summary>
        /// Renames an entry in place, stopping at the first match. Replacing the selected item
        /// changes the selection, so the handler is muted while it happens.
        /// </summary>
        private void ReplaceItem(string olditem, string newitem)
        {
            handleSelectionChange = false;
            for (int i = 0; i < lbStepList.Items.Count; i++)
            {
                if (((string)lbStepList.Items[i]) == olditem)
                {
                    lbStepList.Items[i] = newitem;
                    break;
                }
            }
            handleSelectionChange = true;
        }

        // Updates the configuration file of set 'oldname' to use the name 'newname'
        private bool UpdateConfigurationSet(string oldname, string newname)
        {
            bool retValue = true;
            if (ConfigurationSet.Exists(oldname))
            {
                // A new name must be unique and not empty; the set is saved only under such a name.
                bool nameValid = newname.Length > 0 && (newname == oldname || !lbStepList.Items.Contains(newname));
                try
                {
                    if (nameValid)
                        GetConfiguration(newname).Save();
                    // The .sjcl file is rewritten even when the name is refused, so it always
                    // matches the stored sets.
                    updateSJCL();
                }
                catch (Exception ex)
                {
                    // Failures while saving are wrapped so callers only have to handle
                    // SyncJobException.
                    throw new SyncJobException(ex, "Error while saving configuration set: " + newname + "\n\nReason: " + ex.Message);
                }
                // newname.Length == 0 sends an empty name down the rename path, where it is refused.
                if (newname != oldname || newname.Length == 0)
                {
                    if (nameValid)
                    {
                        try
                        {
                            ConfigurationSet.DeleteConfigurationSet(oldname);
                            // The old file is deleted only after the set has been saved under the
                            // new name.
                            ReplaceItem(oldname, newname);
                        }
                        catch (SyncJobException sje)
                        {
                            sje.ShowException("Error while replacing configuration set");
                        }
                    }
                    else
                    {
                        retValue = false;
                        MessageBox.Show("New link name should be unique and not empty.", "Name invalid", MessageBoxButton.OK, MessageBoxImage.Hand);
                        // Muted so that reverting the selection neither saves the fields under the
                        // old name nor reloads that link over what the user typed.
                        handleSelectionChange = false;
                        lbStepList.SelectedItem = oldname;
                    }
                }
            }
            return retValue;
        }

        /// <summary>
        /// Builds a link from the editor controls without reading the stored file. The
        /// include-invites value is true only when both include-invites and participant sync are
        /// checked, whatever the include-invites box shows.
        /// </summary>
        private ConfigurationSet GetConfiguration(string newname)
        {
            return new ConfigurationSet(newname, (string)lbGroupwise.SelectedItem, 
                (bool)cbMerge.IsChecked, (bool)cbIncludeInvites.IsChecked && (bool)cbSyncParticipants.IsChecked, 
                (string)lbGoogle.SelectedItem, (bool)cbSyncParticipants.IsChecked, (bool)cbActive.IsChecked
                );
        }

        /// <summary>
        /// Synchronizes only the link being edited. The editing controls are locked during the run,
        /// the link is saved, and an inactive link produces a message instead. Only
        /// SyncJobException is caught here, so a COMException from the sync is rewrapped to reach
        /// that handler.
        /// </summary>
        private void bSyncThis_Click(object sender, RoutedEventArgs e)
        {
            ScreenIsEditable(false);
            try
            {
                // Save current link
                if (lbStepList.SelectedItem != null)
                    UpdateConfigurationSet((string)lbStepList.SelectedItem, tbLinkName.Text.Trim());

                if ((bool)cbActive.IsChecked)
                {
                    Cursor = System.Windows.Input.Cursors.Wait;
                    string newname = tbLinkName.Text.Trim();

                    // Save the current link
                    UpdateConfigurationSet((string)lbStepList.SelectedItem, newname);
                    
                    // Update the name in the link list
                    lbStepList.SelectedItem = newname;
                    
                    ProgressInformation progress = new ProgressInformation(pbLink, tbStatus);
                    CWriter.Write("UI", tbVersion.Text);

                    SynchronizationResult sr = null;

                    try
                    {
                        // Uses the settings and link exactly as they are on screen; the dry-run
                        // box is passed on to the synchronizer.
                        sr = Synchronize.SynchronizeConfigurationSet(CreateSettings(), GetConfiguration(tbLinkName.Text.Trim()), progress, cbDryRun.IsChecked.Value);
                    }
                    catch(System.Runtime.InteropServices.COMException cce)
                    {
                        throw new SyncJobException(cce, cce.Message);
                    }
                    ProcessSyncResults(sr, progress);
                }
                else
                {
                    MessageBox.Show("The selected link is not active.\n\nIn case you want to synchronize this link, make it active first.",
                                    "Link inactive", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch (SyncJobException sje) 
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
                sje.ShowException("Error while synchronizing link");
            }
            ScreenIsEditable(true);
        }

        /// <summary>
        /// Shows the report, then resets the link progress bar and the status text, and restores
        /// the cursor.
        /// </summary>
        private void ProcessSyncResults(SynchronizationResult sr, ProgressInformation progress) 
        {
            string report = CreateResultString(sr);
            MessageBox.Show("Synchronization has completed.\n\n" + report, "Done",
            MessageBoxButton.OK, MessageBoxImage.Asterisk);

            // Reset progressbar and statusbar
            progress.Value = 0;
            progress.Status.Write("Ready\n");
            Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void tbGdLogin_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Locks or unlocks everything that could change settings or links during a sync. The two
        /// sync buttons are not part of this list.
        /// </summary>
        private void ScreenIsEditable(bool editable)
        {
            bAddLink.IsEnabled = editable;
            bDeleteLink.IsEnabled = editable;
            bSettings.IsEnabled = editable;
            gbConfiguration.IsEnabled = editable;
            lbStepList.IsEnabled = editable;
            tabCredentials.IsEnabled = editable;
        }

        /// <summary>
        /// Saves the current link, then loads each stored link from disk and synchronizes the
        /// active ones with one settings snapshot. pbAll advances for every link, active or not:
        /// with 4 links of which 2 are active it still reaches 4. The first failure aborts the
        /// remaining links and the report is discarded.
        /// </summary>
        private void bSyncAll_Click(object sender, RoutedEventArgs e)
        {
            ScreenIsEditable(false);
            try
            {
                // Save current link
                if (lbStepList.SelectedItem != null)
                    UpdateConfigurationSet((string)lbStepList.SelectedItem, tbLinkName.Text.Trim());

                Cursor = System.Windows.Input.Cursors.Wait;

                ProgressInformation pi = new ProgressInformation(pbLink, tbStatus);
                pbAll.Maximum = lbStepList.Items.Count;
                GeneralSettings gs = CreateSettings();

                string report = "";
                CWriter.Write("UI", tbVersion.Text);
                foreach (string configurationsetname in lbStepList.Items)
                {
                    // The per-link progress bar restarts for each link while pbAll keeps the
                    // overall count.
                    pbLink.Value = 0;
                    pbLink.UpdateLayout();
                    ConfigurationSet cs = ConfigurationSet.LoadConfigurationSet(configurationsetname);
                    if (cs.IsActive)
                    {
                        try
                        {
                            SynchronizationResult sr = Synchronize.SynchronizeConfigurationSet(gs, cs, pi, cbDryRun.IsChecked.Value);
                            report += CreateResultString(sr) + "\n------------------------------------------------\n";
                        }
                        catch(Exception exc)
                        {
                            throw new SyncJobException(exc, "Error while synchronizing link: " + cs.Name + "\nReason: " + exc.Message);
                        }
                    }
                    // pbAll is reset to 0 after the loop, so Window_Closing no longer treats a
                    // sync as running.
                    pbAll.Value += 1;
                }

                MessageBoxResult s = MessageBox.Show("Synchronization has completed.\n\nShow detailed results?", "Done",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (s == MessageBoxResult.Yes)
                {
                    MessageBox.Show(report, "Report", MessageBoxButton.OK, MessageBoxImage.None);
                }

                // Reset progressbar and statusbar
                pi.Value = 0;
                pi.Status.Write("Ready\n");
            }
            catch (SyncJobException sje) 
            {
                sje.ShowException("Error while synchronizing links");
            }

            pbAll.Value = 0;
            Cursor = System.Windows.Input.Cursors.Arrow;
            ScreenIsEditable(true);
        }

        /// <summary>
        /// Normalizes the typed name with ProperFilename before it is stored, saves the link under
        /// that name and moves the list selection to it.
        /// </summary>
        private void tbLinkName_LostFocus(object sender, RoutedEventArgs e)
        {

            tbLinkName.Text = ConfigurationSet.ProperFilename(tbLinkName.Text.Trim());
            string newname = tbLinkName.Text;
            UpdateConfigurationSet((string)lbStepList.SelectedItem, newname);
            lbStepList.SelectedItem = newname;
        }

        private void tbGwLogin_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateGwRetrieveEnabled();
        }

        private void pbGwPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            UpdateGwRetrieveEnabled();
        }

        /// <summary>
        /// Black text marks a server the user typed; the grey placeholder is set only by
        /// tbGwServer_LostFocus.
        /// </summary>
        private void tbGwServer_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateGwRetrieveEnabled();

            if (tbGwServer.Text.Trim().Length > 0 && !gwAutoDetect)
            {
                tbGwServer.Foreground = Brushes.Black;
                gwAutoDetect = false;
            }
        }

        /// <summary>
        /// Reads the sync state file for one calendar pair and returns three dates, each defaulting
        /// to 1 Jan 1970. The file lives in the per-user roaming folder or in the Config folder.
        /// Entries 0, 1 and 4 of the parsed array are used. A parse failure stops at that entry: if
        /// entry 1 is bad, entry 0 keeps its parsed date and the other two keep the default.
        /// </summary>
        private DateTime[] GetSyncDates(string gwUsername, string gwCalendar,
            string gdUsername, string gdCalendar, bool roamingenabled, string roamingpath)
        {
            /*
             * [0] = Last Synchronized
             * [1] = Last Modified
             * [2] = Last Calendar Sync (Date)
             */
            DateTime[] retVals = new DateTime[3];
            string fileName = CalendarSyncUtil.Program.CreateFileName(gwUsername, gwCalendar, gdUsername, gdCalendar);

            string configPath = ApplicationPath();
            if (roamingenabled)
            {
                configPath = roamingpath + "\\" + gwUsername;
            }
            else
            {
                configPath = ApplicationPath() + "\\Config";
            }

            string[] parsedDates = null;

            try
            {
                parsedDates = CalendarSyncUtil.Program.ReadConfigurationFile(configPath + "\\" + fileName);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            retVals[0] = new DateTime(1970, 1, 1);
            retVals[1] = new DateTime(1970, 1, 1);
            retVals[2] = new DateTime(1970, 1, 1);
            try
            {
                retVals[0] = parsedDates[0] != null ? DateTime.Parse(parsedDates[0]) : new DateTime(1970, 1, 1);
                retVals[1] = parsedDates[1] != null ? DateTime.Parse(parsedDates[1]) : new DateTime(1970, 1, 1);
                retVals[2] = parsedDates[4] != null ? DateTime.Parse(parsedDates[4]) : new DateTime(1970, 1, 1);
            }
            catch (FormatException)
            {
                CWriter.Write("UI", "Could not parse sync dates.");
            }

            return retVals;
        }

        /// <summary>
        /// Shows "Never" when any user name or calendar is missing or empty, or when the last sync
        /// date is before 2 Feb 1970, which catches the 1970 default from GetSyncDates; otherwise
        /// the date is shown in the default DateTime format.
        /// </summary>
        private void SetLastSyncDates(GeneralSettings gs, ConfigurationSet cs)
        {
            if (cs.GwCalendar == null || cs.GdCalendar == null ||
                gs.GwUsername == null || gs.GdUsername == null ||
                cs.GwCalendar.Length == 0 || cs.GdCalendar.Length == 0 || gs.GdUsername.Length == 0 || gs.GwUsername.Length == 0)
            {
                tbStatus.Text = "Last Synchronization: Never";
                return;
            }

            DateTime[] dates = GetSyncDates(gs.GwUsername, cs.GwCalendar, gs.GdUsername, cs.GdCalendar, gs.RoamingEnabled, gs.RoamingPath);
            if (dates[0] < new DateTime(1970, 2, 2))
            {
                tbStatus.Text = "Last Synchronization: Never";
                return;
            }
            tbStatus.Text = "Last Synchronization: " + dates[0];
        }

        /// <summary>
        /// Formats one result block. TimeSpan.Minutes and Seconds are the components within the
        /// hour, so a run of 1 h 2 min 5 s shows as "02:05". The Master counts are shown as the
        /// Groupwise row and the Slave counts as the Google row.
        /// </summary>
        private string CreateResultString(SynchronizationResult sr)
        {
            string top_portion = "Link: \t\t{0}\nDuration:\t\t{1:00}:{2:00}\n";
            string nametop = String.Format(top_portion, sr.Name, sr.Duration.Minutes, sr.Duration.Seconds);

            string fromLine = String.Format("From:\t\t{0:yyyy-MM-dd}\n", sr.StartHorizon);
            string untilLine = String.Format("Until:\t\t{0:yyyy-MM-dd}\n\n", sr.EndHorizon);

            string header = "\t\tInsert\tUpdate\tDelete\n";
            string groupwiseLine = String.Format("Groupwise:\t{0}\t{1}\t{2}\n", sr.Master.Insert, sr.Master.Update, sr.Master.Delete);
            string googleLine = String.Format("Google Calendar:\t{0}\t{1}\t{2}\n", sr.Slave.Insert, sr.Slave.Update, sr.Slave.Delete);

            return nametop + fromLine + untilLine + header + groupwiseLine + googleLine;
        }

        /// <summary>
        /// The Config folder under the application folder holds the link files and, without
        /// roaming, the sync state and .sjcl files.
        /// </summary>
        private void CheckConfigFolder()
        {
            if (!Directory.Exists(ApplicationPath() + "\\Config"))
            {
                Directory.CreateDirectory(ApplicationPath() + "\\Config");
            }
        }

        /// <summary>
        /// The folder that contains the running assembly, without a trailing backslash.
        /// </summary>
        public static string ApplicationPath()
        {
            return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        private void lbGoogle_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
        }

        /// <summary>
        /// The hint is hidden once calendars have been retrieved; it is never shown again by this
        /// code.
        /// </summary>
        private void lbGoogle_LayoutUpdated(object sender, EventArgs e)
        {
            if (lbNotice.Visibility == Visibility.Visible && lbGoogle.Items.Count > 0)
            {
                lbNotice.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Besides hiding the hint, this redraws the connector lines on every layout pass that has
        /// items, so the lines follow scrolling and resizing.
        /// </summary>
        private void lbGroupwise_LayoutUpdated(object sender, EventArgs e)
        {
            if (lbNoticeGw.Visibility == Visibility.Visible && lbGroupwise.Items.Count > 0)
            {
                lbNoticeGw.Visibility = Visibility.Hidden;
            }

            if (lbGroupwise.Items.Count > 0)
            {
                reDrawArrow();
            }
        }

        /// <summary>
        /// The link opens an explanation of participant sync in a message box; no navigation takes
        /// place.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            string message = "When this option is enabled, ValnoVanCalendar will synchronize the attendees of each Groupwise appointments to each Google Calendar event. This is very useful e.g. to be able to see which persons are joining a meeting.\n\n";
            message += "However, please note that Google Calendar will place *any* appointment that you are a participant in, on the Main calendar, even when you are syncing with a secondary calendar and creating appointments there. This means that those appointments will exist twice (once in your Main Google Calendar and once in the secondary Google Calendar.\n\n";
            message += "Therefore it is recommended that you only use this option when synchronizing your Main Groupwise Calendar with your Main Google Calendar.\n\n";
            message += "The above does not apply if you are expecting/desiring this behaviour and/or you are not synchronizing your Main Google Calendar with Groupwise.\n\n";
            message += "Please note that Google Calendar does not support synchronization of unaccepted appointments (invitations) when participants are not synchronized.\n\n";
            message += "Appointment participants added in Google Calendar are not synchronized back to Groupwise at this moment.\n";
            MessageBox.Show(message, "Synchronizing participants", MessageBoxButton.OK);
        }

        private void Hyperlink_RequestNavigateBuy(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Process.Start with a web address hands it to the system's default handler.
            System.Diagnostics.Process.Start("http://www.calendar-vendor.example");
        }

        private void cbSyncParticipants_Checked(object sender, RoutedEventArgs e)
        {
            cbIncludeInvites.IsEnabled = true;
        }

        private void cbSyncParticipants_Unchecked(object sender, RoutedEventArgs e)
        {
            cbIncludeInvites.IsEnabled = false;
        }

        /// <summary>
        /// Leaving the server box empty switches to autodetect and shows the grey placeholder; any
        /// other text turns autodetect off.
        /// </summary>
        private void tbGwServer_LostFocus(object sender, RoutedEventArgs e)
        {
            if (tbGwServer.Text.Trim().Length == 0)
            {
                gwAutoDetect = true;
                tbGwServer.Foreground = Brushes.DimGray;
                tbGwServer.Text = GW_AUTODETECT_TEXT;
            }
            else
            {
                gwAutoDetect = false;
            }
        }

        /// <summary>
        /// Clears the placeholder on entry so the user starts with an empty box; a typed server is
        /// left alone.
        /// </summary>
        private void tbGwServer_GotFocus(object sender, RoutedEventArgs e)
        {
            if (gwAutoDetect)
            {
                tbGwServer.Text = "";
                tbGwServer.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// The dialog is told whether a user or domain license exists. Whatever it returns becomes
        /// generalSettings, and the .sjcl file is rewritten because roaming, schedule or proxy
        /// values may have changed.
        /// </summary>
        private void bSettings_Click(object sender, RoutedEventArgs e)
        {
            SettingsDialog sd = new SettingsDialog(generalSettings,
                SyncApplicationBase.IsLicensed(generalSettings.GwUsername, Program.appid) ||
                SyncApplicationBase.IsDelayedLicensed(Program.appid));
            generalSettings = sd.ShowTheDialog();
            updateSJCL();
        }

        /// <summary>
        /// Writes the per-user .sjcl file only when roaming or scheduling is on and a Groupwise
        /// user name is set. The file is created if missing, then emptied and rewritten with one
        /// command line for each active stored link; each link's passwords are passed to
        /// UpdatePasswords for its state file instead of being placed in the line.
        /// </summary>
        private void updateSJCL()
        {
            GeneralSettings gs = CreateSettings();

            // Update sjcl file
            if (gs.RoamingEnabled || gs.ScheduleEnabled)
            {
                if (gs.GwUsername.Length > 0)
                {
                    // Same folder choice as GetSyncDates: the roaming path joined with the user
                    // name, otherwise the Config folder.
                    string configpath = gs.RoamingEnabled ? gs.RoamingPath + "\\" + gs.GwUsername : ApplicationPath() + "\\Config";
                    if (!System.IO.Directory.Exists(configpath))
                    {
                        System.IO.Directory.CreateDirectory(configpath);
                    }
                    string filename = configpath + "\\" + gs.GwUsername + ".sjcl";
                    if (!System.IO.File.Exists(filename))
                    {
                        CWriter.Write("UI", "Creating file: {0}", filename);
                        System.IO.FileStream file = System.IO.File.Create(filename);
                        file.Close();
                    }
                    StreamWriter sw = null;
                    try
                    {
                        // FileMode.Truncate needs an existing file, which is why the file is
                        // created first when it is missing.
                        FileStream fs = new FileStream(filename, FileMode.Truncate);
                        fs.Position = 0;
                        sw = new StreamWriter(fs);
                    }
                    catch (Exception ex)
                    {
                        throw new SyncJobException(ex, "Error while attempting to write to file: " + filename + "\n\nReason:\n" + ex.Message);
                    }
                    foreach (string cs in lbStepList.Items)
                    {
                        // Links are read from disk, so the current link must already be saved;
                        // UpdateConfigurationSet calls this only after its save.
                        ConfigurationSet ConS = ConfigurationSet.LoadConfigurationSet(cs);
                        if (ConS.IsActive)
                        {
                            // Booleans appear as "True" or "False", an empty server is written as
                            // "server", and the day range and port come from gs. For example, the
                            // port part reads "-gwq=1677".
                            string sline = "{{sjca}} -gwu=\"" + gs.GwUsername
                                    + "\" -gws=" + (gs.GwServer.Length == 0 ? "server" : gs.GwServer)
                                    + " -gwq=" + gs.GwPort
                                    + " -gwc=\"" + ConS.GwCalendar
                                    + "\" -gwm=" + ConS.GwMerge
                                    + " -gdu=\"" + gs.GdUsername
                                    + "\" -gdc=\"" + ConS.GdCalendar
                                    + "\" -gwi=" + ConS.GwIncludeInvites
                                    + " -gda=" + ConS.GdSyncParticipants
                                    + " -fut=" + gs.FutureDays
                                    + " -pst=" + gs.PastDays;

                            // The proxy user is added only when it is not blank.
                            if (gs.ProxyUsername.Trim().Length > 0)
                            {
                                sline += " -pxu=\"" + gs.ProxyUsername + "\"";
                            }
                            sw.WriteLine(sline);
                            CalendarSyncUtil.Program.UpdatePasswords(configpath + "\\" +
                                CalendarSyncUtil.Program.CreateFileName(
                                    gs.GwUsername, ConS.GwCalendar, gs.GdUsername, ConS.GdCalendar),
                                gs.GwPassword, gs.GdPassword,
                                gs.ProxyPassword);
                        }
                    }

                    sw.Close();
                }
            }
        }
    }
}
