/*
 * Runs the Linux tray front end: it initializes GTK and the shared AppManager, builds the main
 * window, the unpermitted-operation dialog and a tray indicator, and starts three thread-pool
 * timers. The one-second UI timer takes queued UserNotification items from AppManager's GUI cache
 * and dispatches them, passing GUI work to the GTK main loop through Application.Invoke. A
 * notification about unpermitted file-system operations drains RightManagement's queue on the GTK
 * thread, shows one modal dialog per operation and then undoes it. The static flags and timestamps
 * let the user suppress each dialog type for ten minutes.
 */
using System;
using System.IO;
using System.Timers;
using Gtk;
using GLib;
using System.Threading;
using WELVAVIA.X;
using AppIndicator;

namespace WELVAVIA.Linux
{
	class MainClass
	{
		/// <summary>
		/// Created once in Main and used from the tray menu, the notification handler and the
		/// unpermitted-operation loop; it must exist before StartTimers, because the UI timer fires
		/// immediately.
		/// </summary>
		static MainWindow _win = null;
		/// <summary>
		/// A single dialog instance is reused for every unpermitted-operation prompt and every
		/// retry prompt; each use calls Init and Run again.
		/// </summary>
		static UnpermittedOperationDialog _unpermittedOperationWindow = null;

		static ApplicationIndicator _indicator = null;

		static System.Threading.Timer _uiTimer = null;
		static System.Threading.Timer _licenseTimer = null;
		static System.Threading.Timer _removeLogsTimer = null;
		/// <summary>
		/// Set on the UI timer thread and cleared on the GTK thread once the invoked loop ends, so
		/// a drain is never queued twice while one is pending or running.
		/// </summary>
		static bool _processUnpermittedFSActions = false;

		/// <summary>
		/// Each timestamp records when a dialog of its type was last shown, not when the operation
		/// happened; a suppressed type becomes visible again once more than ten minutes have passed
		/// since then.
		/// </summary>
		static DateTime _lastUnpermittedFSChange = DateTime.MinValue;
		static DateTime _lastUnpermittedFSDelete = DateTime.MinValue;
		static DateTime _lastUnpermittedFSAdd = DateTime.MinValue;
		static DateTime _lastUnpermittedFSRename = DateTime.MinValue;
		static DateTime _lastUnpermittedFSMove = DateTime.MinValue;
		static DateTime _lastUnpermittedFSAttribute = DateTime.MinValue;

		/// <summary>
		/// True shows the dialog for that operation type; the dialog's checkbox sets it to false,
		/// and ShowUnpermittedFSActions sets it back to true after the suppression interval.
		/// </summary>
		static bool _showUnpermittedFSChange = true;
		static bool _showUnpermittedFSDelete = true;
		static bool _showUnpermittedFSAdd = true;
		static bool _showUnpermittedFSRename = true;
		static bool _showUnpermittedFSMove = true;
		static bool _showUnpermittedFSAttribute = true;

		/// <summary>
		/// Besides the suppression window, the same value sets the first due time of the log
		/// removal timer.
		/// </summary>
		const int _intervalSupressUnpermitted = 10 * 60 * 1000; // 10 min
		static bool _showUnpermittedFSAddQuotaWarning = true;
		static bool _showUmpermittedFSAddQuotaExceeded = true;

		static DateTime _lastUnpermittedFSAddQuotaWarning = DateTime.MinValue;
		static DateTime _lastUnpermittedFSAddQuotaExceeded = DateTime.MinValue;

		/// <summary>
		/// Kept so ShowLicense can tell whether a license window is already on screen.
		/// </summary>
		static LicenseWindow _licenseInfoWindow = null;

		const string appIconNameOnline = "Syncing_Online_24x24_trans";
		const string appIconNameOffline = "Syncing_Offline_24x24_trans";
		const string appIconNamePaused = "Syncing_Paused_24x24_trans";

		/// <summary>
		/// Order matters: GTK must be initialized before any widget is created, and the indicator
		/// must exist before the sync-status handler, which dereferences _indicator, is attached.
		/// </summary>
		public static void Main(string[] args)
		{
			Application.Init();
			AppManager.Instance.Init();

			_win = new MainWindow();
			_unpermittedOperationWindow = new UnpermittedOperationDialog();
			Gtk.Settings settings = Gtk.Settings.Default;
			// Turns on the GTK setting that shows icons on buttons.
			settings.SetLongProperty("gtk-button-images", 1L, "");
			CreateApplicationIndicator();

			StartTimers();

			// Picks the tray icon by priority: offline wins over paused, and paused wins over
			// online.
			AppManager.Instance.AppSyncStatusChanged += () =>
			{
				if (!AppManager.Instance.P2PConnected)
				{
					_indicator.IconName = appIconNameOffline;
				}
				else if (AppManager.Instance.SyncingStopped)
				{
					_indicator.IconName = appIconNamePaused;
				}
				else
				{
					_indicator.IconName = appIconNameOnline;
				}
			};

			_win.Show();
			// A peer ID of 0 means no account exists yet, so network and license setup are skipped
			// and the assistant is shown instead.
			if (AppManager.Instance.ThisPeer.p2pPeerID == 0)
			{
				// No WELVAVIA account configured yet
				_win.ShowNewAccountAssistant();
			}
			else
			{
				AppManager.Instance.InitNetworks();
				// Syncing stays stopped after start-up until the queued StartSyncAdmin
				// notification below is handled by the UI timer, which restarts it only when the
				// license allows.
				AppManager.Instance.StopSyncing();
				AppManager.Instance.LicenseLogic.CheckLicense();
				AppManager.Instance.RaiseEventAccountDataChanged();
				AppManager.Instance.RaiseEventNetworkListChanged();

				AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.StartSyncAdmin, UserNotification.NotificationButtons.OK, string.Empty, string.Empty));//Start syncing
			}
			// Blocks in the GTK main loop; the timers and the Application.Invoke calls drive
			// everything after this point.
			Application.Run();
		}

		private static void CreateApplicationIndicator()
		{
			// Icon names are looked up in the Resources folder next to the executable path taken
			// from the first command-line argument, and the indicator starts with the offline icon
			// until the first status change.
			_indicator = new ApplicationIndicator("AppIndicator", appIconNameOffline, AppIndicator.Category.ApplicationStatus, Path.Combine(Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), "Resources"));

			Menu m = new Menu();

			MenuItem toggleWindow = new MenuItem(L8n.LocalizedString("Key_ShowHideProgram"));
			toggleWindow.Activated += (sender, e) =>
			{
				if (_win.Visible)
				{
					_win.Hide();
				}
				else
				{
					_win.Show();
				}
			};

			MenuItem close = new MenuItem(L8n.LocalizedString("Key_Exit"));
			// Logs off and stops the P2P processor before ending the process; the CloseApp
			// notification path below saves the window position and exits without these two calls.
			close.Activated += (sender, e) =>
			{
				_win.SaveWindowPosition();
				AppManager.Instance.P2PProcessor.Logoff();
				AppManager.Instance.P2PProcessor.Stop();
				Environment.Exit(0);
			};

			m.Append(toggleWindow);
			m.Append(close);
			m.ShowAll();

			_indicator.Menu = m;
			_indicator.Status = AppIndicator.Status.Active;
		}

		/// <summary>
		/// Creates the timers on the first call and re-arms them on later calls. UI polling starts
		/// at once and repeats every second. The license check first runs after 5 minutes (300000
		/// ms) and then every hour. Log removal first runs after 10 minutes and then every 2 hours.
		/// </summary>
		private static void StartTimers()
		{
			if (_uiTimer == null)
			{
				_uiTimer = new System.Threading.Timer((o) =>
				{
					ProcessUserNotifications();
				}, null, 0, 1000);
			}
			else
			{
				_uiTimer.Change(0, 1000);
			}

			if (_licenseTimer == null)
			{
				_licenseTimer = new System.Threading.Timer((o) =>
				{
					AppManager.Instance.LicenseLogic.CheckLicense();
				}, null, 300000, 3600000);
			}
			else
			{
				_licenseTimer.Change(300000, 3600000);
			}

			if (_removeLogsTimer == null)
			{
				_removeLogsTimer = new System.Threading.Timer((o) =>
				{
					AppManager.Instance.RemoveLogs();
				}, null, _intervalSupressUnpermitted, 2 * 3600000);
			}
			else
			{
				_removeLogsTimer.Change(_intervalSupressUnpermitted, 2 * 3600000);
			}
		}

		/// <summary>
		/// Passing -1 for both due time and period disables a System.Threading.Timer without
		/// disposing it, so StartTimers can re-arm it later with Change.
		/// </summary>
		private static void StopTimers()
		{
			if (_uiTimer != null)
			{
				_uiTimer.Change(-1, -1);
			}

			if (_licenseTimer != null)
			{
				_licenseTimer.Change(-1, -1);
			}

			if (_removeLogsTimer != null)
			{
				_removeLogsTimer.Change(-1, -1);
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread once per UI timer tick and handles at most one notification
		/// per tick, so a backlog of ten notifications takes about ten seconds to clear. Anything
		/// that touches widgets is passed to the GTK thread through Application.Invoke.
		/// </summary>
		private static void ProcessUserNotifications()
		{
			UserNotification un = AppManager.Instance.GUICache.GetNextUserNotification();

			if (un == null)
			{
				return;
			}

			try
			{
				// Action types with only a break are accepted and ignored in this front end; only
				// unlisted values reach the default branch and are logged as unknown.
				switch (un.Action)
				{
					case UserNotification.ActionType.ShowInfo:
						break;
					case UserNotification.ActionType.JoinNetworkIntegrated:
						break;
					case UserNotification.ActionType.StartSyncAdmin:
						// Called directly on the timer thread, not through Application.Invoke.
						StartSyncAdmin();
						break;
					case UserNotification.ActionType.ShowLicense:
						// Without an account there is no license to show, so the notification is
						// dropped.
						if (AppManager.Instance.ThisPeer.p2pPeerID == 0)
						{
							return;
						}
						string signal = un.CustomParameter1;
						bool licenseLimitsExceeded = (signal == "LicenseLimitsExceeded") || (signal == "LicenseLimitsWouldExceeded");
						string description = un.CustomParameter2;
						// Either signal switches the widget to the limits-exceeded view and passes
						// the description along. For non-trial licenses, ShowLicense then sets
						// Mode again from License.IsExceeded, so the value chosen here only lasts
						// for trial licenses.
						if (licenseLimitsExceeded) LicenseInfoWidget.Mode = LicenseInfoWidget.ViewMode.LimitsExceeded;
						else if (AppManager.Instance.License.IsTrial || AppManager.Instance.License.DaysLeft < 2) LicenseInfoWidget.Mode = LicenseInfoWidget.ViewMode.Information;
						if (licenseLimitsExceeded) LicenseInfoWidget.LicenseDescription = description;
						Application.Invoke(delegate { ShowLicense(); });
						break;
					case UserNotification.ActionType.ShowDetail:
						break;
					case UserNotification.ActionType.CloseOLConflictDialog:
						break;
					case UserNotification.ActionType.CloseOLConflictMessage:
						break;
					case UserNotification.ActionType.ShowScriptExecution:
						break;
					case UserNotification.ActionType.ShowOLConflictDialog:
						break;
					case UserNotification.ActionType.ActivateOLConflictDialog:
						break;
					case UserNotification.ActionType.CloseApp:
						Application.Invoke(delegate
						{
							_win.SaveWindowPosition();
							Environment.Exit(0);
						});
						break;
					case UserNotification.ActionType.ShowStartAssistant:
						break;
					case UserNotification.ActionType.ConnectionChanged:
						break;
					case UserNotification.ActionType.SyncPaused:
						break;
					case UserNotification.ActionType.ShowFSConflictList:
						break;
					case UserNotification.ActionType.ShowFSConflictDialog:
						break;
					case UserNotification.ActionType.ShowHelp:
						break;
					case UserNotification.ActionType.RefreshDownloadStatus:
						break;
					case UserNotification.ActionType.CloseMessageDialog:
						break;
					case UserNotification.ActionType.UnpermittedFSActions:
						ShowUnpermittedFSActions();
						break;
					case UserNotification.ActionType.UnpermittedOLActions:
						break;
					default:
						AppManager.Instance.InfoLog.Write("Unknown internal message: " + un.Message, true);
						break;
				}
			}
			catch (Exception e)
			{
				// Any exception thrown while dispatching is logged together with the notification
				// text, which keeps the timer callback alive for the next tick.
				AppManager.Instance.InfoLog.Write("Error processing internal message: " + un.Message + " ; " + e.ToString(), true);
			}
		}
		/// <summary>
		/// Runs on the GTK thread. It does nothing while a license window is visible; otherwise it
		/// builds a new window each time, with the trial or standard information view.
		/// </summary>
		public static void ShowLicense()
		{
			if (_licenseInfoWindow != null && _licenseInfoWindow.Visible) return;
			_licenseInfoWindow = new LicenseWindow(AppManager.Instance.License.IsTrial ? LicenseWindow.ViewMode.InformationTrial : LicenseWindow.ViewMode.Information);
			if (!AppManager.Instance.License.IsTrial)
			{
				if (AppManager.Instance.License.IsExceeded) LicenseInfoWidget.Mode = LicenseInfoWidget.ViewMode.LimitsExceeded;
				else LicenseInfoWidget.Mode = LicenseInfoWidget.ViewMode.Information;
			}
			_licenseInfoWindow.Show();
			_licenseInfoWindow.WindowPosition = WindowPosition.Center;
		}
		/// <summary>
		/// Logs in if the peer is not connected, then lets the license decide: an expired license
		/// or exceeded limits keeps syncing stopped, and anything else restarts it.
		/// </summary>
		private static void StartSyncAdmin()
		{
			if (!AppManager.Instance.P2PConnected)
			{
				AppManager.Instance.P2PProcessor.Login();
			}
			if (AppManager.Instance.LicenseInfo.IsExpired() || AppManager.Instance.LicenseLogic.LicenseLimitsExceeded)
			{
				AppManager.Instance.StopSyncing();
			}
			else
			{
				AppManager.Instance.RestartSyncing();
			}
		}

		private static void ShowUnpermittedFSActions()
		{
			// Skips the call while an earlier drain is still pending or running; the running loop
			// will still pick up any operations queued in the meantime.
			if (_processUnpermittedFSActions) return;
			_processUnpermittedFSActions = true;
			Application.Invoke(delegate
			{
				UnpermittedFileOperation op = null;
				bool undoOperation = true;

				// Reads operations until RightManagement returns null, handling each one in turn;
				// the modal Run calls below keep the next operation waiting until the user
				// answers.
				while ((op = AppManager.Instance.RightManagement.GetUnpermittedFSOperation()) != null)
				{
					string alert = string.Empty;
					string text = string.Empty;
					string filenameOld = string.Empty;
					string filenameNew = string.Empty;
					string suppress = string.Empty;
					string button = string.Empty;

					undoOperation = true;

					// Every case follows the same pattern: re-enable a suppressed type once more
					// than ten minutes have passed since its last dialog, then fill the dialog
					// strings. A suppressed type leaves text empty, so neither a dialog nor an
					// undo happens for it. Only rename and move fill both filenameOld and
					// filenameNew.
					switch (op.Type)
					{
						case SyncFileOperation.RenameOperation:
							if (!_showUnpermittedFSRename)
							{
								TimeSpan diff = DateTime.Now.Subtract(_lastUnpermittedFSRename);

								if (diff.TotalMilliseconds > _intervalSupressUnpermitted)
								{
									_showUnpermittedFSRename = true;
								}
							}

							if (_showUnpermittedFSRename)
							{
								alert = L8n.LocalizedString("Key_UOFSRenameAlert");
								text = L8n.LocalizedString("Key_UOFSRenameText");
								text = text.Replace("#Folder#", op.Folder);
								filenameOld = op.FullFilename;
								filenameNew = op.NewFullFilename;
								suppress = L8n.LocalizedString("Key_UOFSRenameSupress");
								button = L8n.LocalizedString("Key_UOFSRenameButton");
								_lastUnpermittedFSRename = DateTime.Now;
							}
							break;
						case SyncFileOperation.MoveOperation:
							if (!_showUnpermittedFSMove)
							{
								TimeSpan diff = DateTime.Now.Subtract(_lastUnpermittedFSMove);

								if (diff.TotalMilliseconds > _intervalSupressUnpermitted)
								{
									_showUnpermittedFSMove = true;
								}
							}

							if (_showUnpermittedFSMove)
							{
								alert = L8n.LocalizedString("Key_UOFSMoveAlert");
								text = L8n.LocalizedString("Key_UOFSMoveText");
								text = text.Replace("#Folder#", op.Folder);
								filenameOld = op.FullFilename;
								filenameNew = op.NewFullFilename;
								suppress = L8n.LocalizedString("Key_UOFSMoveSupress");
								button = L8n.LocalizedString("Key_UOFSMoveButton");
								_lastUnpermittedFSMove = DateTime.Now;
							}
							break;
						case SyncFileOperation.AddOperation:
							if (!_showUnpermittedFSAdd)
							{
								TimeSpan diff = DateTime.Now.Subtract(_lastUnpermittedFSAdd);

								if (diff.TotalMilliseconds > _intervalSupressUnpermitted)
								{
									_showUnpermittedFSAdd = true;
								}
							}

							if (_showUnpermittedFSAdd)
							{
								alert = L8n.LocalizedString("Key_UOFSAddAlert");
								text = L8n.LocalizedString("Key_UOFSAddText");
								text = text.Replace("#Folder#", op.Folder);
								filenameNew = op.FullFilename;
								suppress = L8n.LocalizedString("Key_UOFSAddSupress");
								button = L8n.LocalizedString("Key_UOFSAddButton");
								_lastUnpermittedFSAdd = DateTime.Now;
							}
							break;
						case SyncFileOperation.DeleteOperation:
							if (!_showUnpermittedFSDelete)
							{
								TimeSpan diff = DateTime.Now.Subtract(_lastUnpermittedFSDelete);

								if (diff.TotalMilliseconds > _intervalSupressUnpermitted)
								{
									_showUnpermittedFSDelete = true;
								}
							}

							if (_showUnpermittedFSDelete)
							{
								alert = L8n.LocalizedString("Key_UOFSDeleteAlert");
								text = L8n.LocalizedString("Key_UOFSDeleteText");
								text = text.Replace("#Folder#", op.Folder);
								filenameNew = op.FullFilename;
								suppress = L8n.LocalizedString("Key_UOFSDeleteSupress");
								button = L8n.LocalizedString("Key_UOFSDeleteButton");
								_lastUnpermittedFSDelete = DateTime.Now;
							}
							break;
						case SyncFileOperation.ModifyOperation:
							if (!_showUnpermittedFSChange)
							{
								TimeSpan diff = DateTime.Now.Subtract(_lastUnpermittedFSChange);

								if (diff.TotalMilliseconds > _intervalSupressUnpermitted)
								{
									_showUnpermittedFSChange = true;
								}
							}

							if (_showUnpermittedFSChange)
							{
								alert = L8n.LocalizedString("Key_UOFSChangeAlert");
								text = L8n.LocalizedString("Key_UOFSChangeText");
								text = text.Replace("#Folder#", op.Folder);
								filenameNew = op.FullFilename;
								suppress = L8n.LocalizedString("Key_UOFSChangeSupress");
								button = L8n.LocalizedString("Key_UOFSChangeButton");
								_lastUnpermittedFSChange = DateTime.Now;
							}

							break;
						case SyncFileOperation.UnsetReadOnlyOperation:
							if (!_showUnpermittedFSAttribute)
							{
								TimeSpan diff = DateTime.Now.Subtract(_lastUnpermittedFSAttribute);

								if (diff.TotalMilliseconds > _intervalSupressUnpermitted)
								{
									_showUnpermittedFSAttribute = true;
								}
							}

							if (_showUnpermittedFSAttribute)
							{
								alert = L8n.LocalizedString("Key_UOFSAttributeAlert");
								text = L8n.LocalizedString("Key_UOFSAttributeText");
								text = text.Replace("#Folder#", op.Folder);
								filenameNew = op.FullFilename;
								suppress = L8n.LocalizedString("Key_UOFSAttributeSupress");
								button = L8n.LocalizedString("Key_UOFSAttributeButton");
								_lastUnpermittedFSAttribute = DateTime.Now;
							}

							break;
						case SyncFileOperation.QuotaSizeWarning:
							if (!_showUnpermittedFSAddQuotaWarning)
							{
								TimeSpan diff = DateTime.Now.Subtract(_lastUnpermittedFSAddQuotaWarning);

								if (diff.TotalMilliseconds > _intervalSupressUnpermitted)
								{
									_showUnpermittedFSAddQuotaWarning = true;
								}
							}

							if (_showUnpermittedFSAddQuotaWarning)
							{
								alert = L8n.LocalizedString("Key_QuotaWarningExceededAlert");
								text = L8n.LocalizedString("Key_QuotaWarningExceededText");
								text = text.Replace("#Folder#", op.Folder);
								filenameNew = op.FullFilename;
								suppress = L8n.LocalizedString("Key_QuotaWarningExceededSupress");
								button = L8n.LocalizedString("Key_OK");
								_lastUnpermittedFSAddQuotaWarning = DateTime.Now;
							}
							break;

						case SyncFileOperation.QuotaSizeExceeded:
							if (!_showUmpermittedFSAddQuotaExceeded)
							{
								TimeSpan diff = DateTime.Now.Subtract(_lastUnpermittedFSAddQuotaExceeded);

								if (diff.TotalMilliseconds > _intervalSupressUnpermitted)
								{
									_showUmpermittedFSAddQuotaExceeded = true;
								}
							}

							if (_showUmpermittedFSAddQuotaExceeded)
							{
								alert = L8n.LocalizedString("Key_QuotaLimitExceededAlert");
								filenameNew = op.FullFilename;
								suppress = L8n.LocalizedString("Key_QuotaLimitExceededSupress");
								// The team's over-size action picks the text. If it returns a
								// value other than WarnOnly or MoveFile, text stays empty and no
								// dialog is shown.
								switch (AppManager.Instance.P2PProcessor.GetTeam(op.TeamID).GetOverSizeLimitAction())
								{
									case OverSizeAction.WarnOnly:
										button = L8n.LocalizedString("Key_OK");
										text = L8n.LocalizedString("Key_QuotaLimitExceededWillSyncText");
										break;
									case OverSizeAction.MoveFile:
										button = L8n.LocalizedString("Key_OK");
										text = L8n.LocalizedString("Key_QuotaLimitExceededWillNotSyncText");
										break;
								}
								text = text.Replace("#Folder#", op.Folder);
								_lastUnpermittedFSAddQuotaExceeded = DateTime.Now;
							}
							break;

						default:
							// Unknown operation types never set text, so they are skipped without
							// a dialog.
							undoOperation = false;
							break;
					}

					// An empty text means the type is suppressed or unknown. The localized strings
					// use #quot# in place of a double quote, which is restored here before
					// display.
					if (text != string.Empty)
					{
						alert = alert.Replace("#quot#", "\"");
						text = text.Replace("#quot#", "\"");
						suppress = suppress.Replace("#quot#", "\"");
						button = button.Replace("#quot#", "\"");

						_unpermittedOperationWindow.Title = alert;

						_unpermittedOperationWindow.Init(text, filenameOld, filenameNew, suppress, button);
						_unpermittedOperationWindow.Run();

						// The checkbox suppresses only the type of the current operation; the
						// other types keep their own flags.
						if (_unpermittedOperationWindow.CheckboxChecked)
						{
							switch (op.Type)
							{
								case SyncFileOperation.RenameOperation:
									_showUnpermittedFSRename = false;
									break;
								case SyncFileOperation.MoveOperation:
									_showUnpermittedFSMove = false;
									break;
								case SyncFileOperation.AddOperation:
									_showUnpermittedFSAdd = false;
									break;
								case SyncFileOperation.DeleteOperation:
									_showUnpermittedFSDelete = false;
									break;
								case SyncFileOperation.ModifyOperation:
									_showUnpermittedFSChange = false;
									break;
								case SyncFileOperation.UnsetReadOnlyOperation:
									_showUnpermittedFSAttribute = false;
									break;
								case SyncFileOperation.QuotaSizeWarning:
									_showUnpermittedFSAddQuotaWarning = false;
									break;
								case SyncFileOperation.QuotaSizeExceeded:
									_showUmpermittedFSAddQuotaExceeded = false;
									break;
							}
						}

						// undoOperation is cleared only in the default case, which never fills
						// text, so every dialog shown here is followed by an undo attempt.
						if (undoOperation)
						{
							// Retries for as long as the undo reports the file as locked. Before
							// each retry, a retry prompt with no suppress checkbox is shown, and
							// the loop ends on the first different result, whether success or
							// another error.
							while (AppManager.Instance.RightManagement.UndoFileOperation(op) == ErrorIO.ID.FileLockedInUse)
							{
								//partly unselectable cos word or sth else
								text = L8n.LocalizedString("Key_UOFSNoAccessText");
								alert = L8n.LocalizedString("Key_UOFSNoAccessAlert");
								filenameNew = op.FullFilename;
								filenameOld = string.Empty;
								button = L8n.LocalizedString("Key_UOFSRetryButton");
								suppress = string.Empty;

								_unpermittedOperationWindow.Title = alert;
								_unpermittedOperationWindow.Init(text, filenameOld, filenameNew, suppress, button);
								_unpermittedOperationWindow.Run();
							}
						}
					}
				}
				// Cleared on the GTK thread only after the queue is empty, which lets the next
				// UnpermittedFSActions notification start a new drain.
				_processUnpermittedFSActions = false;
			});
		}
	}
}
