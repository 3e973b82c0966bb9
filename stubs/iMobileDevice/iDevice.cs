// Stand-in for the iOS device wrapper that EDSExport was built with, which no registry serves: a
// small layer over the C API of libimobiledevice and libplist, with only the members that
// src/EDSExport/iPhone calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using MK.MobileDevice;

namespace imobileDeviceiDevice
{
    public static class LibiMobileDevice
    {
        internal const string Library = "libimobiledevice";
        const string PlistLibrary = "libplist";

        public enum iDeviceError
        {
            iDeviceESuccess = 0
        }

        /// <summary>
        /// Laid out like libimobiledevice's idevice_event_t, whose trailing conn_type is not read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct idevice_event_t
        {
            /// <summary>
            /// The event: 1 added, 2 removed, 3 paired.
            /// </summary>
            public int connection_type;
            /// <summary>
            /// The phone's UDID as a native string; the same pointer from its add to its remove.
            /// </summary>
            public IntPtr UniqueDeviceID;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LibIMDDeviceNotificationCallback(ref idevice_event_t eventData);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        static extern iDeviceError idevice_event_subscribe(LibIMDDeviceNotificationCallback callback, IntPtr userData);

        /// <summary>
        /// libimobiledevice 1.3 keeps one subscription of its own, so no subscription handle comes
        /// back and subscription is zero.
        /// </summary>
        public static iDeviceError idevice_event_subscribe(LibIMDDeviceNotificationCallback callback, out IntPtr subscription)
        {
            subscription = IntPtr.Zero;
            return idevice_event_subscribe(callback, IntPtr.Zero);
        }

        [DllImport(Library, EntryPoint = "idevice_new", CallingConvention = CallingConvention.Cdecl)]
        public static extern iDeviceError NewDevice(out IntPtr device, string udid);

        [DllImport(PlistLibrary, CallingConvention = CallingConvention.Cdecl)]
        static extern void plist_to_xml(IntPtr plist, out IntPtr xml, out uint length);

        [DllImport(PlistLibrary, CallingConvention = CallingConvention.Cdecl)]
        static extern void plist_to_xml_free(IntPtr xml);

        [DllImport(PlistLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void plist_free(IntPtr plist);

        public static string PlistToXml(IntPtr plist)
        {
            plist_to_xml(plist, out var xml, out var length);
            var bytes = new byte[length];
            Marshal.Copy(xml, bytes, 0, bytes.Length);
            plist_to_xml_free(xml);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Parses plist XML without fetching the DTD that its DOCTYPE names, and without whitespace
        /// between elements.
        /// </summary>
        internal static XDocument ParseXml(string xml)
        {
            using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreWhitespace = true }))
                return XDocument.Load(reader);
        }

        internal static XDocument PlistToDocument(IntPtr plist)
        {
            var doc = ParseXml(PlistToXml(plist));
            plist_free(plist);
            return doc;
        }

        /// <summary>
        /// The text of the value that follows a key in a plist dict, or null.
        /// </summary>
        internal static string DictValue(XElement dict, string key)
        {
            return (dict.Elements("key").FirstOrDefault(k => k.Value == key)?.NextNode as XElement)?.Value;
        }
    }

    public static class Lockdown
    {
        public enum LockdownError
        {
            LOCKDOWN_E_SUCCESS = 0
        }

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        static extern LockdownError lockdownd_client_new_with_handshake(IntPtr device, out IntPtr client, string label);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern LockdownError lockdownd_start_service(IntPtr client, string identifier, out IntPtr service);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        static extern LockdownError lockdownd_get_value(IntPtr client, string domain, string key, out IntPtr value);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern LockdownError lockdownd_validate_pair(IntPtr client, IntPtr pairRecord);

        [DllImport(LibiMobileDevice.Library, EntryPoint = "lockdownd_client_free", CallingConvention = CallingConvention.Cdecl)]
        public static extern LockdownError FreeClient(IntPtr client);

        [DllImport(LibiMobileDevice.Library, EntryPoint = "lockdownd_service_descriptor_free", CallingConvention = CallingConvention.Cdecl)]
        public static extern LockdownError FreeService(IntPtr service);

        /// <summary>
        /// Opens a lockdown client with handshake and starts the installation_proxy service for
        /// InstallationProxy.Connect. On failure both are zero, as nothing is left to free.
        /// </summary>
        public static LockdownError Start(IntPtr device, out IntPtr client, out IntPtr service)
        {
            service = IntPtr.Zero;
            var ret = lockdownd_client_new_with_handshake(device, out client, "EDSExport");
            if (ret == LockdownError.LOCKDOWN_E_SUCCESS)
                ret = lockdownd_start_service(client, "com.apple.mobile.installation_proxy", out service);
            if (ret != LockdownError.LOCKDOWN_E_SUCCESS)
            {
                FreeClient(client);
                client = IntPtr.Zero;
            }
            return ret;
        }

        /// <summary>
        /// The phone's properties (lockdown values with no domain and no key) as plist XML.
        /// </summary>
        public static LockdownError GetProperties(IntPtr client, out XDocument doc)
        {
            var ret = lockdownd_get_value(client, null, null, out var value);
            doc = ret == LockdownError.LOCKDOWN_E_SUCCESS ? LibiMobileDevice.PlistToDocument(value) : null;
            return ret;
        }
    }

    public static class InstallationProxy
    {
        public enum InstproxyError
        {
            INSTPROXY_E_SUCCESS = 0
        }

        [DllImport(LibiMobileDevice.Library, EntryPoint = "instproxy_client_new", CallingConvention = CallingConvention.Cdecl)]
        public static extern InstproxyError Connect(IntPtr device, IntPtr service, out IntPtr client);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern InstproxyError instproxy_client_free(IntPtr client);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        static extern InstproxyError instproxy_browse(IntPtr client, IntPtr clientOptions, out IntPtr result);

        public static InstproxyError GetApplications(IntPtr client, out List<iOSApplication> apps)
        {
            apps = null;
            var ret = instproxy_browse(client, IntPtr.Zero, out var result);
            if (ret == InstproxyError.INSTPROXY_E_SUCCESS)
                apps = LibiMobileDevice.PlistToDocument(result).Root.Element("array").Elements("dict")
                    .Select(app => new iOSApplication
                    {
                        Identifier = LibiMobileDevice.DictValue(app, "CFBundleIdentifier"),
                        Name = LibiMobileDevice.DictValue(app, "CFBundleDisplayName")
                    }).ToList();
            return ret;
        }
    }

    public static class HouseArrest
    {
        public enum house_arrest_error_t
        {
            HOUSE_ARREST_E_SUCCESS = 0
        }

        public enum afc_error_t
        {
            AFC_E_SUCCESS = 0
        }

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        static extern house_arrest_error_t house_arrest_client_start_service(IntPtr device, out IntPtr client, string label);

        /// <summary>
        /// libimobiledevice starts the house_arrest service itself and keeps its descriptor, so
        /// service is zero.
        /// </summary>
        public static house_arrest_error_t house_arrest_client_start_service(IntPtr device, out IntPtr client, out IntPtr service)
        {
            service = IntPtr.Zero;
            return house_arrest_client_start_service(device, out client, "EDSExport");
        }

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern house_arrest_error_t house_arrest_client_free(IntPtr client);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern house_arrest_error_t house_arrest_send_command(IntPtr client, string command, string appid);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern house_arrest_error_t house_arrest_get_result(IntPtr client, out IntPtr dict);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern afc_error_t afc_client_new_from_house_arrest_client(IntPtr client, out IntPtr afcClient);
    }

    public static class AFC
    {
        public enum AFCError
        {
            AFC_E_SUCCESS = 0
        }

        /// <summary>
        /// AFC_FOPEN_WRONLY: write only, created or truncated.
        /// </summary>
        const int AFC_FOPEN_WRONLY = 3;

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern AFCError afc_client_new(IntPtr device, IntPtr service, out IntPtr client);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern AFCError afc_client_free(IntPtr client);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern AFCError afc_get_file_info(IntPtr client, string path, out IntPtr fileInformation);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern AFCError afc_dictionary_free(IntPtr dictionary);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern AFCError afc_remove_path(IntPtr client, string path);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        static extern AFCError afc_file_open(IntPtr client, string filename, int fileMode, out ulong handle);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        static extern AFCError afc_file_write(IntPtr client, ulong handle, byte[] data, uint length, out uint bytesWritten);

        [DllImport(LibiMobileDevice.Library, CallingConvention = CallingConvention.Cdecl)]
        static extern AFCError afc_file_close(IntPtr client, ulong handle);

        /// <summary>
        /// Writes the local file to devicePath, replacing what is there.
        /// </summary>
        public static AFCError copyToDevice(IntPtr client, string localPath, string devicePath)
        {
            var data = File.ReadAllBytes(localPath);
            var ret = afc_file_open(client, devicePath, AFC_FOPEN_WRONLY, out var handle);
            if (ret != AFCError.AFC_E_SUCCESS)
                return ret;
            ret = afc_file_write(client, handle, data, (uint)data.Length, out _);
            var closeRet = afc_file_close(client, handle);
            return ret != AFCError.AFC_E_SUCCESS ? ret : closeRet;
        }
    }
}
