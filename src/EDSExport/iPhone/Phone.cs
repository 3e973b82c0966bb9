/*
 * Wraps one connected iOS device reached through native device, lockdown, AFC, house_arrest and
 * installation-proxy calls. Connect opens a device handle from the UDID and then runs Update.
 * Update reads the device properties and starts an AFC file service, storing its client in _hAfc.
 * ConnectViaHouseArrest can replace _hAfc with a client built from an app's vended documents.
 * FileExists, DeleteFile and CopyFileToDevice all act through whichever client _hAfc holds last,
 * so one of these setup paths must run before them. Every method that opens a lockdown session
 * releases it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using imobileDeviceiDevice;
using MK.Plist;
using System.Xml.Linq;
using MK.MobileDevice;

namespace EDSExport.iPhone
{
    public class Phone
    {
        /// <summary>
        /// Update sets this to true first and sets it to false only after the properties have been
        /// read, so a failed lockdown start or property query leaves it true.
        /// </summary>
        public bool           Locked;
        public string         UniqueDeviceId;
        public string SerialNumber;
        public string DeviceName;
        public string ProductType;
        public string ProductVersion;
        /// <summary>
        /// Taken from the first two dot-separated parts of ProductVersion. For example, "16.4.1"
        /// gives 16 and 4. A part that is not an integer makes TryParse write 0.
        /// </summary>
        public int ProductVersionMajor;
        public int ProductVersionMinor;

        /// <summary>
        /// Device handle set by Connect. It stays IntPtr.Zero until then, and GetApplicationList
        /// tests for that value.
        /// </summary>
        private IntPtr _handle;
        private IntPtr _afcSvc;
        private IntPtr _afc2Svc;
        /// <summary>
        /// AFC client used by every file method. Update assigns it, and so does a successful
        /// ConnectViaHouseArrest.
        /// </summary>
        IntPtr _hAfc;


        /// <summary>
        /// Native pointer to an ANSI UDID string taken from the device event; Connect converts it
        /// into a managed string.
        /// </summary>
        public IntPtr Udid { get; }

        public Phone(IntPtr udid)
        {
            Udid = udid;
        }

	    public bool Update()
	    {
		    // Clears the identity strings so that a failed query leaves them empty rather than
		    // holding values from an earlier call.
		    UniqueDeviceId = ProductType = DeviceName = SerialNumber = string.Empty;
		    Locked = true;

            Lockdown.LockdownError ldret = Lockdown.Start(_handle, out var client, out var svc);
            if (ldret != Lockdown.LockdownError.LOCKDOWN_E_SUCCESS)
            {
                return false;
            }
		    try
		    {
				// query device properties

				ldret = Lockdown.GetProperties(client, out var doc);

                if (ldret != Lockdown.LockdownError.LOCKDOWN_E_SUCCESS || doc == null)
                {
				    return false;
			    }
			    // fill properties
			    foreach (var key in doc.Descendants("dict").Descendants("key"))
			    {
				    switch (key.Value)
				    {
					    case "ProductVersion":
						    ProductVersion = ((key.NextNode as XElement)?.Value);

						    if(ProductVersion != null)
						    {
							    // For example, "9.3" splits into two items, so both branches below
							    // run; "10" splits into one item, so only the major number is set.
							    var items = ProductVersion.Split('.');
							    if (items.Length > 0)
								    int.TryParse(items[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ProductVersionMajor);

							    if (items.Length > 1)
								    int.TryParse(items[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ProductVersionMinor);
						    }

						    break;

					    case "UniqueDeviceID":
						    UniqueDeviceId = (key.NextNode as XElement)?.Value;
						    break;

					    case "SerialNumber":
						    SerialNumber = (key.NextNode as XElement)?.Value;
						    break;

					    case "DeviceName":
						    DeviceName = (key.NextNode as XElement)?.Value;
						    break;

					    case "ProductType":
						    ProductType = (key.NextNode as XElement)?.Value;
						    break;
				    }
			    }

			    // The properties have been read at this point, so Locked is false even if the AFC
			    // service fails to start below.
			    Locked = false;

			    // The services and file client of an earlier Update are released first.
			    Lockdown.FreeService(_afc2Svc);
			    Lockdown.FreeService(_afcSvc);
			    AFC.afc_client_free(_hAfc);
			    // The released handles are zeroed so that none of them still points at a freed
			    // object.
			    _afc2Svc = _afcSvc = _hAfc = IntPtr.Zero;

			    // Start the afc2 service, falling back to afc.
			    ldret = Lockdown.lockdownd_start_service(client, "com.apple.afc2", out _afc2Svc);
			    if (ldret != Lockdown.LockdownError.LOCKDOWN_E_SUCCESS)
			    {
				    ldret = Lockdown.lockdownd_start_service(client, "com.apple.afc", out _afcSvc);
				    if (ldret != Lockdown.LockdownError.LOCKDOWN_E_SUCCESS)
					     return false;
			    }

			    // The file client talks to afc2 when it started, else to afc.
			    if (AFC.afc_client_new(_handle, _afc2Svc != IntPtr.Zero ? _afc2Svc : _afcSvc, out _hAfc) != AFC.AFCError.AFC_E_SUCCESS)
				    return false;
		    }
		    finally
		    {
                // The session is released on every path once Start has succeeded, including the
                // early returns above.
                Lockdown.FreeService(svc);
                Lockdown.FreeClient(client);
            }
		    return true;
	    }

		public bool Connect()
        {
            // Update runs only when the device handle was created, and Connect returns Update's
            // result.
            var error = LibiMobileDevice.NewDevice(out _handle, System.Runtime.InteropServices.Marshal.PtrToStringAnsi(Udid));
            if (error != LibiMobileDevice.iDeviceError.iDeviceESuccess)
            {
                return false;
            }
            return Update();
        }

	    /// <summary>
	    /// Returns 0 without contacting the device when the major version is 7 or higher. Otherwise
	    /// it returns the lockdown error as an int, where success is the enum's value. Before
	    /// Update has run, ProductVersionMajor is 0, so the validate call is made.
	    /// </summary>
	    public int ValidatePairing()
	    {
			// function LockdownValidatePair() is deprecated from iOS 7 and iTunes 12
		    if (ProductVersionMajor >= 7)
			    return 0;

			// for old operating systems

		    Lockdown.LockdownError ldret = Lockdown.Start(_handle, out var client, out var svc);
		    try
		    {
				if (ldret != Lockdown.LockdownError.LOCKDOWN_E_SUCCESS)
					return (int)ldret;

				ldret = Lockdown.lockdownd_validate_pair(client, IntPtr.Zero);
		    }
		    finally
		    {
				Lockdown.FreeClient(client);
                Lockdown.FreeService(svc);
            }

			return (int)ldret;
	    }

	    /// <summary>
	    /// Asks house_arrest to vend the documents of appId. It checks both the send result and the
	    /// reply plist, and only on full success does it store the resulting AFC client in _hAfc.
	    /// </summary>
	    public bool ConnectViaHouseArrest(string appId)
	    {
		    // Get the required information to do the handshake with house_arrest...
		    Lockdown.LockdownError ldret = Lockdown.Start(_handle, out var client, out var svc);

            if (ldret != Lockdown.LockdownError.LOCKDOWN_E_SUCCESS)
                return false;

		    try
		    {
				var haret = HouseArrest.house_arrest_client_start_service(_handle, out var houseArrest, out _);
				if (haret != HouseArrest.house_arrest_error_t.HOUSE_ARREST_E_SUCCESS)
					return false;

				haret = HouseArrest.house_arrest_send_command(houseArrest, "VendDocuments", appId);
				if (haret != HouseArrest.house_arrest_error_t.HOUSE_ARREST_E_SUCCESS)
				{
					HouseArrest.house_arrest_client_free(houseArrest);
					return false;
				}

				haret = HouseArrest.house_arrest_get_result(houseArrest, out IntPtr result);
				if (haret != HouseArrest.house_arrest_error_t.HOUSE_ARREST_E_SUCCESS)
				{
					HouseArrest.house_arrest_client_free(houseArrest);
					return false;
				}

				// The native reply is converted to XML and freed before parsing. A reply with an
				// "Error" key means the command was refused.
				var xml = LibiMobileDevice.PlistToXml(result);
				LibiMobileDevice.plist_free(result);
				var plist = new PList(xml, true);
				if (plist.ContainsKey("Error"))
				{
					HouseArrest.house_arrest_client_free(houseArrest);
					return false;
				}

				// On this path houseArrest is not freed, because the AFC client is created from
				// it.
				var afcRet = HouseArrest.afc_client_new_from_house_arrest_client(houseArrest, out var hAfc);

				if (afcRet == HouseArrest.afc_error_t.AFC_E_SUCCESS)
				_hAfc = hAfc;

				return afcRet == HouseArrest.afc_error_t.AFC_E_SUCCESS;

		    }
		    finally
		    {
				Lockdown.FreeService(svc);
                Lockdown.FreeClient(client);
            }
	    }

		// Get list of all applications installed in a device.
		public List<iOSApplication> GetApplicationList()
		{
            // Returns null before Connect has run. Null reports every failure here.
            if (_handle == IntPtr.Zero)
				return null;

		    Lockdown.LockdownError ldret = Lockdown.Start(_handle, out var client, out var svc);

            if (ldret != Lockdown.LockdownError.LOCKDOWN_E_SUCCESS)
                return null;

		    try
		    {
				InstallationProxy.InstproxyError ip_ret = InstallationProxy.Connect(_handle, svc, out var proxy);
				if (ip_ret != InstallationProxy.InstproxyError.INSTPROXY_E_SUCCESS)
					return null;

				ip_ret = InstallationProxy.GetApplications(proxy, out var apps);
				if (ip_ret == InstallationProxy.InstproxyError.INSTPROXY_E_SUCCESS)
				{
					// The proxy is freed only on this success path, before the list is returned.
					InstallationProxy.instproxy_client_free(proxy);
					return apps;
				}
		    }
		    finally
		    {
				Lockdown.FreeClient(client);
                Lockdown.FreeService(svc);
            }

			return null;
		}

	    /// <summary>
	    /// Any AFC error, including a missing path, reads as false.
	    /// </summary>
	    public bool FileExists(string path)
	    {
		    // The info dictionary is freed only on success, when it was returned.
		    var ret = AFC.afc_get_file_info(_hAfc, path, out var info);

		    if (ret == AFC.AFCError.AFC_E_SUCCESS)
		    {
			    AFC.afc_dictionary_free(info);
		    }

		    return ret == AFC.AFCError.AFC_E_SUCCESS;
		}

		public void DeleteFile(string path)
	    {
		    if (FileExists(path))
		    {
			    // The removal result is not checked, so a failed delete is not reported.
			    AFC.afc_remove_path(_hAfc, path);
		    }
	    }

		public bool CopyFileToDevice(string computerFile, string deviceFile)
	    {
		    var ret = AFC.copyToDevice(_hAfc, computerFile, deviceFile);

		    // True only for AFC_E_SUCCESS; every other AFC code becomes false.
		    return ret == AFC.AFCError.AFC_E_SUCCESS;
	    }

    }
}
