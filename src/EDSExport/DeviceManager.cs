/*
 * Keeps a dictionary of connected phones keyed by handle, filled and pruned by events from a
 * PhoneManager created in Init. Each change is re-raised as a plain event with EventArgs.Empty, so
 * listeners re-read Devices. Each Device wraps one Phone, derives its display Name from the lock
 * state, and forwards file, pairing and app-list calls to it. Init must run before any device
 * appears or PhoneManager returns non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EDSExport.iPhone;

namespace EDSExport
{
    public class DeviceManager
    {
        public event EventHandler OnConnect;
        public event EventHandler OnDisconnect;

        public event EventHandler OnUpdate;

        private PhoneManager _phoneManager;

        public PhoneManager PhoneManager
        {
            get { return _phoneManager; }
        }

        /// <summary>
        /// Each call builds a new PhoneManager and subscribes to it, so it should run once.
        /// </summary>
        public void Init()
        {
            _phoneManager = new PhoneManager();
            this._phoneManager.Connect += PhoneManagerOnConnect;
            this._phoneManager.Disconnect += PhoneManagerOnDisconnect;
            this._phoneManager.Update += PhoneManagerOnUpdate;
        }

        private void PhoneManagerOnUpdate(object sender, PhoneManager.UpdateEventArgs updateEventArgs)
        {
            Device d;
            // Updates for handles not in Devices are ignored and raise no OnUpdate.
            if (Devices.TryGetValue(updateEventArgs.Handle, out d))
            {
                d.Update();
                if (OnUpdate != null) OnUpdate(this, EventArgs.Empty);
            }
        }

        private void PhoneManagerOnConnect(object sender,
            PhoneManager.ConnectEventArgs connectEventArgs)
        {
            var d = new Device(connectEventArgs.Phone);
            // Indexer assignment replaces any existing entry with the same handle instead of
            // throwing.
            Devices[d.Handle] = d;
            if (OnConnect != null)
                OnConnect(this, EventArgs.Empty);
        }

        private void PhoneManagerOnDisconnect(object sender, PhoneManager.DisconnectEventArgs disconnectEventArgs)
        {
            // Remove returns false without error when the handle was never added.
            Devices.Remove(disconnectEventArgs.Handle);
            if (OnDisconnect != null) OnDisconnect(this, EventArgs.Empty);
        }

        public Dictionary<IntPtr, Device> Devices = new Dictionary<IntPtr, Device>();
    }

    public class Device
    {
        public String Name;
        private readonly Phone _phone;
        /// <summary>
        /// Copied once from the phone's Udid and used as the key in DeviceManager.Devices.
        /// </summary>
        public IntPtr Handle;

        public Device(Phone phone)
        {
            _phone = phone;
            Handle = _phone.Udid;
            UpdateLabel();
        }

        private void UpdateLabel()
        {
            // Recomputed on construction and after every Update, so a lock change shows up in Name
            // once Update runs.
            Name = _phone.Locked
                ? "Заблокированное устройство"
                : _phone.DeviceName;
        }

        public void Update()
        {
            _phone.Update();
            UpdateLabel();
        }

        public bool ValidatePairing()
        {
            // Only a zero result from the phone counts as paired.
            return (_phone.ValidatePairing() == 0);
        }

        public bool EnsureConnect()
        {
            return true;
        }

        public bool ConnectToBundle(string appName)
        {
            return _phone.ConnectViaHouseArrest(appName);
        }

        public bool DeleteFile(string path)
        {
            _phone.DeleteFile(path);
            return true;
        }

        public bool Exists(string path)
        {
            return _phone.FileExists(path);
        }

        public bool CopyFromComputerToDevice(string sourcePathOnComputer, string targetPathOnDevice)
        {
            return _phone.CopyFileToDevice(sourcePathOnComputer, targetPathOnDevice);
        }

        public Dictionary<string, string> AppBundles()
        {
            var applications = _phone.GetApplicationList();
            // Returns null when the phone gives no list; ToDictionary throws if two apps share an
            // Identifier.
            return applications?.ToDictionary(app => app.Identifier, app => app.Name);
        }

        public void CloseConnection()
        {
        }
    }

}
