/*
 * Lets the user pick a device, an application on it and a local key container, then export the
 * container to the device or to a file, import one from a file, or delete an export on the device.
 * Load creates the device manager, whose connect, disconnect and update events rebuild the lists
 * on the UI thread through the chain UpdateDevices, UpdateCurrentDevice, UpdateApps,
 * UpdateCurrentApp. The chosen device, app and container are kept in fields, and each is turned
 * into a combo box index by its position in the backing dictionary. Each long operation runs on a
 * Task: it disables the controls, streams Job log lines into the log box and re-enables the
 * controls when it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Reflection;

namespace EDSExport
{
    public partial class MainForm : Form
    {
        public MainForm()
        {
            InitializeComponent();
        }

        private void ClearLog()
        {
            logTB.Clear();
        }

        private void UpdateDevices()
        {
            devicesCB.BeginUpdate();

            devicesCB.Items.Clear();

            // -1 stays when the previously chosen handle is no longer listed, and
            // UpdateCurrentDevice then falls back to the first device.
            int si = -1;
            int i = 0;
            // The combo index equals the position in Devices.Values, and UpdateCurrentDevice maps
            // it back through Devices.Keys, so this relies on both enumerating in the same order.
            foreach (var item in _deviceManager.Devices.Values)
            {
                devicesCB.Items.Add(string.Format("{0}", item.Name));
                if (_currentDevice == item.Handle) si = i;
                ++i;
            }
                
            // Changing SelectedIndex can raise devicesCB_SelectedIndexChanged, which reruns the
            // device and app update before the explicit calls below.
            devicesCB.SelectedIndex = si;

            devicesCB.EndUpdate();

            UpdateCurrentDevice();

            UpdateApps();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            Text = string.Format("Экспорт ЭП (версия {1}, сборка от {0})", Global.RetrieveLinkerTimestamp().ToString("dd.MM.yyyy HH:mm:ss"), Assembly.GetExecutingAssembly().GetName().Version);
            Global.Init();
            _deviceManager = new DeviceManager();
            // _findApp is restored before the rebuild, so the last chosen app is selected again on
            // the newly connected device.
            _deviceManager.OnConnect += (iSender, iE) => Invoke(new MethodInvoker(() =>
            {
                _currentApp = _findApp;
                UpdateDevices();
            }));
            _deviceManager.OnDisconnect += (iSender, iE) => Invoke(new MethodInvoker(UpdateDevices));
            _deviceManager.OnUpdate += (iSender, iE) => Invoke((new MethodInvoker(UpdateDevices)));
            _deviceManager.Init();

            _job = new Job();
            _job.OnLogLine += job_onLogLine;

            // _findApp seeds the app to select first, and _filterApp is a wildcard filter on app
            // keys, where an empty value lists every app.
            _findApp = Global.Config.App;
            _filterApp = Global.Config.AppFilter;
            UiSetEnabled(true);
            UpdateContainers();
        }

        void job_onLogLine(object sender, LogLineEventArgs e)
        {
            // The IsDisposed check skips log lines that arrive after the form has closed. Invoke
            // blocks the calling worker until the line is appended.
            if (!this.IsDisposed)
                Invoke(new MethodInvoker(() => logTB.AppendText(DateTime.Now.ToString(CultureInfo.InvariantCulture) + " " + e.Line + "\r\n")));
        }

        private Device GetCurrentDevice()
        {
            // Returns null when no device is selected (IntPtr.Zero) or the selected handle has
            // dropped out of the manager.
            return _deviceManager.Devices.ContainsKey(_currentDevice) ? _deviceManager.Devices[_currentDevice] : null;
        }

        /// <summary>
        /// Example: "ru.*" is escaped to "ru\.\*", and the wildcards are then restored, giving
        /// "^(?:ru\..*)$", a whole-string match.
        /// </summary>
        public static String WildcardToRegex(String pattern)
        {
            return "^(?:" + Regex.Escape(pattern).
                Replace("\\*", ".*").
                Replace("\\?", ".") + ")$";
        }

        private void UpdateApps()
        {
            appCB.BeginUpdate();

            appCB.Items.Clear();

            int si = -1;
            int i = 0;

            var device = GetCurrentDevice();
            if (device != null)
            {
                if (!device.ValidatePairing())
                {
                    // Warns only when the failing device differs from the last one checked, so
                    // reselecting the same device does not repeat the dialog.
                    if(_cachedFailedPairingHandle != device.Handle) MessageBox.Show("Нет доступа к данным устройства. Проверьте доверие устройства к данному компьютеру.", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                _cachedFailedPairingHandle = device.Handle;

                var lst = device.AppBundles();
                // A null list triggers one reconnect attempt and a single retry. If the list is
                // still null, the combo is left empty.
                if (lst == null)
                {
                    if (device.EnsureConnect())
                        lst = device.AppBundles();
                }
                _appsList.Clear();

                if (lst != null)
                {
                    foreach (var item in lst)
                    {
                        var listItemString = item.Key;

                        if (!string.IsNullOrEmpty(_filterApp))
                        {
                            // Regex.Escape turns "|" into "\|", and undoing that lets "a*|b*" act
                            // as alternatives: "^(?:a.*|b.*)$". The group keeps both anchors on
                            // every alternative.
                            var regex = new Regex(WildcardToRegex(_filterApp).Replace("\\|", "|"), RegexOptions.IgnoreCase);

                            var match = regex.Match(item.Key);
                            if (!match.Success)
                                continue;
                        }

                        // Example: key "com.x" with name "X" shows as "X (com.x)", and an empty
                        // name shows just the key.
                        if (!string.IsNullOrEmpty(item.Value))
                            listItemString = string.Format("{0} ({1})", item.Value, item.Key);
                        
                        // _appsList is filled in the same order as the combo items, which is what
                        // UpdateCurrentApp depends on when it maps an index to a key.
                        _appsList.Add(item.Key, item.Value);
                        appCB.Items.Add(listItemString);
                        if (_currentApp == item.Key) si = i;
                        ++i;
                    }
                }
            }
            else
                _appsList = new Dictionary<string, object>();
            

            appCB.SelectedIndex = si;

            appCB.EndUpdate();

            UpdateCurrentApp();
        }

        private void UpdateCurrentApp()
        {
            // Forces a selection whenever apps exist. Setting the index can re-enter this method
            // through AppCB_SelectedIndexChanged, and the next line recomputes the value anyway.
            if (appCB.SelectedIndex < 0 && appCB.Items.Count > 0)
            {
                _currentApp = _appsList.Keys.First();
                appCB.SelectedIndex = 0;
            }

            _currentApp = (appCB.SelectedIndex < 0 ? "" : _appsList.Keys.Skip(appCB.SelectedIndex).First());

            // An empty selection does not overwrite _findApp, so the remembered app survives a
            // device that lists nothing and can be reselected on reconnect.
            if (!string.IsNullOrEmpty(_currentApp))
            {
                _findApp = _currentApp;
            }
        }

        private void UpdateContainers()
        {
            containerCB.BeginUpdate();

            containerCB.Items.Clear();

            int si = -1;
            int i = 0;

            _containers.Clear();

            // The key keeps the full container name, and only the shown text drops a leading
            // "\\.\", e.g. "\\.\REGISTRY\k" displays as "REGISTRY\k".
            DocumentManager2.SignFile.list_containers(containerName =>
            {
                var cn = containerName;
                if (cn.StartsWith(@"\\.\"))
                    cn = cn.Substring(4);
                _containers.Add(containerName, cn);
                return true;
            });

            foreach (var item in _containers)
            {
                containerCB.Items.Add(item.Value);
                if (_currentContainer == item.Key) si = i;
                ++i;
            }

            containerCB.SelectedIndex = si;

            containerCB.EndUpdate();

            UpdateCurrentContainer();
        }

        private void UpdateCurrentContainer()
        {
            if (containerCB.SelectedIndex < 0 && containerCB.Items.Count > 0)
            {
                _currentContainer = _containers.Keys.First();
                containerCB.SelectedIndex = 0;
            }

            // The index maps back through _containers.Keys, which follow the order the callback
            // added them in.
            _currentContainer = (containerCB.SelectedIndex < 0 ? "" : _containers.Keys.Skip(containerCB.SelectedIndex).First());
        }

        private void UpdateCurrentDevice()
        {
            if (devicesCB.SelectedIndex < 0 && devicesCB.Items.Count > 0)
            {
                _currentDevice = _deviceManager.Devices.Keys.First();
                devicesCB.SelectedIndex = 0;
            }

            // IntPtr.Zero means no device, and GetCurrentDevice then returns null.
            _currentDevice = (devicesCB.SelectedIndex < 0 ? IntPtr.Zero : _deviceManager.Devices.Keys.Skip(devicesCB.SelectedIndex).First());
        }

        private void devicesCB_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateCurrentDevice();
            UpdateApps();
        }

        private void ExportToDevice()
        {
            // The checks run in order and only the first failing one is shown. The password is
            // passed only as typed text.
            var device = GetCurrentDevice();
            if (device == null)
            {
                ShowError("Устройство не выбрано");
            }
            else if (string.IsNullOrEmpty(_currentApp))
            {
                ShowError("Приложение не выбрано");
            }
            else if (string.IsNullOrEmpty(_currentContainer))
            {
                ShowError("Контейнер не выбран");
            }
            else if (string.IsNullOrEmpty(passwordTB.Text))
            {
                ShowError("Пароль не указан");
            }
            else
            {
                ExportToDevice(device, _currentApp, _currentContainer, passwordTB.Text);
            }
        }

        private void ExportToFile()
        {
            if (string.IsNullOrEmpty(_currentContainer))
            {
                ShowError("Контейнер не выбран");
            }
            else if (string.IsNullOrEmpty(passwordTB.Text))
            {
                ShowError("Пароль не указан");
            }
            else
            {
                // Cancelling the dialog ends the export without touching the log or the controls.
                if (exportFileDialog.ShowDialog(this) != DialogResult.OK) return;
                var export = exportFileDialog.FileName;

                ExportToFile(_currentContainer, passwordTB.Text, export);
            }
        }

        private void ExportToFile(string containerName, string password, string filename)
        {
            Task.Factory.StartNew(() =>
            {
                // Invoke waits for the UI thread, so the log is cleared, the job reset and the
                // controls disabled before the export starts.
                Invoke(new MethodInvoker(() =>
                {
                    ClearLog();
                    _job.Init();
                    UiSetEnabled(false);
                }));

                try
                {
                    _job.ExportContainerToFile(containerName, password, filename);
                }
                catch (Exception e)
                {
                    // Exceptions are written to the log rather than faulting the task, and the
                    // continuation re-enables the controls on success or error.
                    job_onLogLine(_job, new LogLineEventArgs("Ошибка: " + e));
                }
            }).ContinueWith((Task t) => UiSetEnabled(true));
        }

        private void ImportFromFile()
        {
            if (string.IsNullOrEmpty(newContainerTB.Text))
            {
                ShowError("Имя нового контейнера не указано");
            }
            else if (string.IsNullOrEmpty(passwordTB.Text))
            {
                ShowError("Пароль не указан");
            }
            else
            {
                // rCsp accepts "READER\NAME" with an optional leading backslash. rReg matches any
                // run of non-backslash characters, so only text made of backslashes alone is
                // rejected.
                var rCsp = new Regex(@"\\?([^\\]+)\\+([^\\]+)");
                var rReg = new Regex(@"[^\\]+");
                if (!rCsp.IsMatch(newContainerTB.Text) && !rReg.IsMatch(newContainerTB.Text))
                {
                    ShowError("Неверный формат имени контейнера. Должно быть READER\\NAME");
                }
                else
                {
                    // Normalises the name in the box: "\FLASH\\key" becomes "FLASH\key", and "key"
                    // becomes "REGISTRY\key". The new text stays even if the file dialog is
                    // cancelled.
                    newContainerTB.Text = rCsp.IsMatch(newContainerTB.Text) ? rCsp.Replace(newContainerTB.Text, @"$1\$2") : rReg.Replace(newContainerTB.Text, @"REGISTRY\$0");

                    if (importFileDialog.ShowDialog(this) != DialogResult.OK) return;
                    var import = importFileDialog.FileName;

                    // The pin is not validated and may be empty.
                    ImportFromFile(newContainerTB.Text, pinTB.Text, passwordTB.Text, import);
                }
            }
        }

        private void ImportFromFile(string containerName, string pin, string password, string filename)
        {
            Task.Factory.StartNew(() =>
            {
                Invoke(new MethodInvoker(() =>
                {
                    ClearLog();
                    _job.Init();
                    UiSetEnabled(false);
                }));

                try
                {
                    _job.ImportContainerFromFile(containerName, pin, password, filename);
                }
                catch (Exception e)
                {
                    job_onLogLine(_job, new LogLineEventArgs("Ошибка: " + e));
                }
            }).ContinueWith((Task t) =>
            {
                UiSetEnabled(true);
                if (!this.IsDisposed)
                    Invoke(new MethodInvoker(UpdateContainers));
            });
        }

        private void ExportToDevice(Device device, string app, string containerName, string password)
        {
            Task.Factory.StartNew(() =>
            {
                Invoke(new MethodInvoker(() =>
                {
                    ClearLog();
                    _job.Init();
                    UiSetEnabled(false);
                }));

                try
                {
                    _job.ExportContainerToDevice(device, app, containerName, password);
                }
                catch (Exception e)
                {
                    job_onLogLine(_job, new LogLineEventArgs("Ошибка: " + e));
                }
            }).ContinueWith((Task t) => UiSetEnabled(true));
        }

        private void DeleteExport(Device device, string app)
        {
            Task.Factory.StartNew(() =>
            {
                Invoke(new MethodInvoker(() =>
                {
                    ClearLog();
                    _job.Init();
                    UiSetEnabled(false);
                }));

                try
                {
                    _job.DeleteExport(device, app);
                }
                catch (Exception e)
                {
                    job_onLogLine(_job, new LogLineEventArgs("Ошибка: " + e));
                }
            }).ContinueWith((Task t) => UiSetEnabled(true));
        }

        /// <summary>
        /// Deleting needs only a device and an app. No container or password is checked.
        /// </summary>
        private void DeleteExport()
        {
            var device = GetCurrentDevice();
            if (device == null)
            {
                ShowError("Устройство не выбрано");
            }
            else if (string.IsNullOrEmpty(_currentApp))
            {
                ShowError("Приложение не выбрано");
            }
            else
            {
                DeleteExport(device, _currentApp);
            }
        }

        private void UiSetEnabled(bool enable)
        {
            // The continuations can run after the form is closed, and Invoke on a disposed form
            // would throw, hence the guard.
            if (!this.IsDisposed)
                Invoke(new MethodInvoker(() =>
                {
                    devicesCB.Enabled = enable;
                    appCB.Enabled = enable;
                    containerCB.Enabled = enable;
                    refreshContainers.Enabled = enable;
                    copyToDeviceBtn.Enabled = enable;
                    deleteExportBtn.Enabled = enable;
                    passwordTB.Enabled = enable;
                    exportToFileBtn.Enabled = enable;
                    importFromFileBtn.Enabled = enable;
                    showPasswordCB.Enabled = enable;
                    newContainerTB.Enabled = enable;
                    pinTB.Enabled = enable;
                }));
        }

        private void CopyToDeviceBtn_Click(object sender, EventArgs e)
        {
            ExportToDevice();
        }

        private void ShowError(string error)
        {
            MessageBox.Show(error, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void AppCB_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateCurrentApp();
        }

        private void RefreshContainers_Click(object sender, EventArgs e)
        {
            UpdateContainers();
        }

        private void DeleteExportBtn_Click(object sender, EventArgs e)
        {
            DeleteExport();
        }

        private void ContainerCB_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateCurrentContainer();
        }

        private void ShowPasswordCB_CheckedChanged(object sender, EventArgs e)
        {
            // '\0' clears the mask so the password shows as plain text.
            passwordTB.PasswordChar = showPasswordCB.Checked ? '\0' : '●';
        }

        private void ExportToFileBtn_Click(object sender, EventArgs e)
        {
            ExportToFile();
        }

        private void ImportFromFileBtn_Click(object sender, EventArgs e)
        {
            ImportFromFile();
        }
    }
}
