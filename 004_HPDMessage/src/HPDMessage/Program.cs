/*
 * Shows one of three notifications chosen by the first command-line argument, then exits. The code
 * first reads the argument and then scans the user's installed packages to set two shared flags,
 * which every later branch relies on, so that scan must come first. The autolock case hands a
 * message ID to a messaging helper and returns at once. The other two cases build a toast
 * themselves, and if it is shown they block in a message loop until one of the toast's event
 * handlers ends it.
 */
using System;
using Windows.Management.Deployment;
using System.Threading;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using Windows.ApplicationModel;
using System.Windows.Forms;
using HPDMessage;
using System.IO;
using Evritra.VantageService.Utilities.Messaging;

namespace HPDMessage
{
    public class HPDToastMessage
    {
        /// <summary>
        /// Holds one of the three APP_LAUNCHED_TYPE_* values, set once in Main before any
        /// branching.
        /// </summary>
        private static int iMsgType = 0;    // 3 different types
        private const string LC_APP_ID = "E046963F.EvritraCompanion_k1h2ywk1493x8!App";          // UWP App ID
        private const string LP_APP_ID = "EvritraCorporation.EvritraSettings_4642shxvsv8s2!App";  // Legacy App ID 
        private const string LE_APP_ID = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8!App";  // Enterprise App ID
        private const string DUMMY_SHORTCUT_APPID = "EvritraVantage.Dummy";
        private const string DUMMY_SHORTCUT_APPNAME = "Evritra Vantage";
        private const string VANTAGE_PFN = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string ENTERPRISE_PFN = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        /// <summary>
        /// Set by CheckUwpAppExist and read by Main and Win10Toast, so its value is only meaningful
        /// after that scan has run.
        /// </summary>
        static bool IsVantageInstalled = false;
        static bool IsEnterpriseInstalled = false;
        private const int APP_LAUNCHED_TYPE_HPD_AUTOLOCK = 1;
        private const int APP_LAUNCHED_TYPE_HPD_AIRPLANEMODE_ON = 2;
        private const int APP_LAUNCHED_TYPE_HPD_CAMERA_SHUTTER_CLOSED = 3;
		private const string TOAST_MESSAGE_ID = "FC3D39B3-60A7-67DB-60AC-FC1A325C0208"; // Message ID
        private const string _associatedApp = "E046963F.EvritraCompanion_k1h2ywk1493x8";  // for the consumer app
		private const string TOAST_MESSAGE_ID_LE = "1C1D2E2C-8364-DA4E-A4B6-00BDECAD6345"; // Enterprise Message ID
        private const string _associatedAppLE = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";  // for the enterprise app
        private const string _requestingComponent = "EvritraIntelligentSensing";         // requesting module.

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Both flags are reset here, so a failed package scan leaves them false rather
                // than stale.
                IsVantageInstalled = false;
                IsEnterpriseInstalled = false;
                iMsgType = APP_LAUNCHED_TYPE_HPD_AIRPLANEMODE_ON;
                // With no argument the airplane-mode toast is shown. An argument must match one of
                // the three names exactly, and anything else exits without showing anything.
                if (args.Length == 0)
                {
                    // no argument: keep the default message type.
                }
                else if (args[0].ToString().CompareTo("HPD_AUTOLOCK") == 0)
                {
                    iMsgType = APP_LAUNCHED_TYPE_HPD_AUTOLOCK;
                }
                else if (args[0].ToString().CompareTo("HPD_AIRPLANEMODE") == 0)
                {
                    iMsgType = APP_LAUNCHED_TYPE_HPD_AIRPLANEMODE_ON;
                }
                else if (args[0].ToString().CompareTo("HPD_CAMERA_SHUTTER_CLOSED") == 0)
                {
                    iMsgType = APP_LAUNCHED_TYPE_HPD_CAMERA_SHUTTER_CLOSED;
                }
                else
                {
                    return;
                }
                //Check Vantage installed
                CheckUwpAppExist();

                if (iMsgType == APP_LAUNCHED_TYPE_HPD_AUTOLOCK)
                {
                    // The enterprise package takes precedence when both are installed. If neither
                    // is installed, nothing is shown and Main returns.
                    if (IsEnterpriseInstalled)
                    {
                        // Enterprise app installed
                        ShowToastByVantageAddin(TOAST_MESSAGE_ID_LE);
                    }
                    else if (IsVantageInstalled)
                    {
                        // Consumer app installed
                        ShowToastByVantageAddin(TOAST_MESSAGE_ID);
                    }                    
                }
                else if (iMsgType == APP_LAUNCHED_TYPE_HPD_AIRPLANEMODE_ON)
                {
                    // Application.Run blocks until ToastActivated, ToastDismissed or ToastFailed
                    // calls Application.Exit, which keeps the process alive to receive those
                    // events.
                    if (Win10Toast.CreateUserPresenceToast(false))
                        Application.Run();
                }
                else if (iMsgType == APP_LAUNCHED_TYPE_HPD_CAMERA_SHUTTER_CLOSED)
                {
                    if (Win10Toast.CreateUserPresenceToast(true))
                        Application.Run();
                }
            }
            catch (Exception ex)
            {
            }
        }

        class Win10Toast
        {
            /// <summary>
            /// Returns false only if getting the notifier, showing the toast or removing the
            /// shortcut throws. Errors while loading the XML propagate to Main's catch instead.
            /// </summary>
            public static bool CreateUserPresenceToast(bool shutter_closed)
            {
                // A desktop process without a package identity can raise toasts under an
                // AppUserModelID only when a Start menu shortcut carries that ID. The dummy
                // shortcut supplies one when the consumer package is absent.
                if (!IsVantageInstalled)
                {
                    Shortcut.CheckInstallShortcut(DUMMY_SHORTCUT_APPNAME + ".lnk", DUMMY_SHORTCUT_APPID);
                }
                Thread.Sleep(5000);

                string logoPath = GetLogoFilePath(); // Default image
                string ToastTitle = HPDToast.Properties.Resources.UserPresenceTitle;
                string ToastContent;
                if (shutter_closed)
                    ToastContent = HPDToast.Properties.Resources.CameraShutterClosedMessage;
                else
                    ToastContent = HPDToast.Properties.Resources.UserPresenceMessage;

                // Title, logo path and body are spliced in as plain strings. For example, with
                // shutter_closed true the body text is CameraShutterClosedMessage.
                string toastStr = @"
                    <visual>
                        <binding template='ToastGeneric'>
                            <text hint-maxLines='2'>" + ToastTitle + @"</text>
                            <image placement='appLogoOverride' src='" + logoPath + @"'/>
                            <group>
			                    <subgroup>
			                    <text hint-maxLines='10' hint-wrap='true' hint-style='body'>" + ToastContent + @"</text>
                                </subgroup>
                            </group>
                        </binding>
                    </visual>";

                string toastXmlStr = @"
                <toast activationType='background'>
                    " + toastStr + @"
                </toast>
                ";

                XmlDocument toastXml = new XmlDocument();
                toastXml.LoadXml(toastXmlStr);

                ToastNotification msg = new ToastNotification(toastXml);
                // The toast is dropped 30 seconds after it is created.
                msg.ExpirationTime = DateTime.Now.AddSeconds(30);
                msg.Activated += ToastActivated;
                msg.Dismissed += ToastDismissed;
                msg.Failed += ToastFailed;

                bool bReturn = true;
                try
                {
                    // Only the consumer flag decides the sender ID here. The enterprise flag plays
                    // no part in this path.
                    ToastNotifier ToastMessnger = ToastNotificationManager.CreateToastNotifier(IsVantageInstalled ? LC_APP_ID : DUMMY_SHORTCUT_APPID);
                    if (ToastMessnger != null)
                        ToastMessnger.Show(msg);

                    // The shortcut is removed only in the dummy case, after a one-second pause
                    // following Show.
                    if (!IsVantageInstalled)
                    {
                        Thread.Sleep(1000);
                        Shortcut.DeleteShortcut(DUMMY_SHORTCUT_APPNAME + ".lnk", DUMMY_SHORTCUT_APPID);
                    }
                }
                catch (Exception ex)
                {
                    bReturn = false;
                }
                return bReturn;
            }

            public static string GetLogoFilePath()
            {
                // Resolves to the directory of the running executable. If no directory can be
                // derived, null is returned.
                string appPath = System.Reflection.Assembly.GetEntryAssembly().Location;
                string appDirectory = null;
                if (appPath != null)
                {
                    appDirectory = Path.GetDirectoryName(appPath);
                }

                string logoPath = ((appDirectory != null) ? (appDirectory + "\\HPDToastLogo.png") : null);
                return logoPath;
            }
        }

        /// <summary>
        /// Chooses the associated app from the ID it is given: the enterprise ID pairs with the
        /// enterprise package, and any other ID pairs with the consumer package. Exceptions from
        /// queuing are swallowed.
        /// </summary>
        private static void ShowToastByVantageAddin(string msgId)
        {
            try
            {
                // show toast by MD integration message
                MessagingHelper.QueueMessage(msgId, null, msgId == TOAST_MESSAGE_ID_LE ? _associatedAppLE : _associatedApp);
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Walks the user's packages and compares each family name to both constants, so both flags
        /// can end up true. An exception partway through keeps whatever flags were already set.
        /// </summary>
        private static string CheckUwpAppExist()
        {
            string vrt = "";
            var pkgManager = new PackageManager();

            try
            {
                foreach (Package pkg in pkgManager.FindPackagesForUser(String.Empty))
                {
                    if (pkg.Id.FamilyName == ENTERPRISE_PFN)
                    {
                        IsEnterpriseInstalled = true;
                    }

                    if (pkg.Id.FamilyName == VANTAGE_PFN)
                    {
                        IsVantageInstalled = true;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return vrt;
        }

        /// <summary>
        /// Each of the three toast handlers ends the message loop started in Main, so any outcome
        /// of the toast terminates the process.
        /// </summary>
        private static void ToastActivated(ToastNotification sender, object e)
        {
            Application.Exit();
        }

        private static void ToastDismissed(ToastNotification sender, ToastDismissedEventArgs e)
        {
            Application.Exit();
        }

        private static void ToastFailed(ToastNotification sender, ToastFailedEventArgs e)
        {
            Application.Exit();
        }
    }
}
