/*
 * Simulates phones by building folders from the sample phone and moving them into the devices
 * folder. The shared DeviceManager turns these folders into connect, disconnect and update events
 * and into entries in Devices, and the tests poll with TestEnv.WaitFor until the expected state
 * shows. Counters fed by the events are compared with snapshots taken at the start of each test,
 * because the one static manager lives across all tests.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace EDSExport.Tests
{
    /// <summary>
    /// One DeviceManager for all, as MainForm has: libimobiledevice keeps one subscription.
    /// </summary>
    public class DeviceTests
    {
        static readonly DeviceManager Manager = new DeviceManager();
        /// <summary>
        /// These are raised from the manager's callbacks, so they are bumped with Interlocked, and
        /// tests read them only as "greater than the snapshot".
        /// </summary>
        static int _connects, _disconnects, _updates;

        static DeviceTests()
        {
            Manager.OnConnect += (sender, e) => Interlocked.Increment(ref _connects);
            Manager.OnDisconnect += (sender, e) => Interlocked.Increment(ref _disconnects);
            Manager.OnUpdate += (sender, e) => Interlocked.Increment(ref _updates);
            // The handlers are attached before Init, so events from the first one onward are
            // counted.
            Manager.Init();
        }

        /// <summary>
        /// A copy of the sample phone of stubs/ under another UDID and name, locked if asked.
        /// </summary>
        static string AddPhone(string udid, string name, bool locked = false)
        {
            var sample = Directory.GetDirectories(Path.Combine(TestEnv.Sample, "devices")).Single();
            var dir = Path.Combine(TestEnv.NewDir("phone"), udid);
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // This maps each sample file to the same relative place under the new folder, for
                // example sample/apps/x.plist to dir/apps/x.plist.
                var copy = dir + file.Substring(sample.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // The sample's phone name is replaced so that each test can find its own phone by
            // name.
            File.WriteAllText(Path.Combine(dir, "lockdown.plist"), File.ReadAllText(Path.Combine(dir, "lockdown.plist")).Replace("iPhone Ивана", name));
            if (locked)
                File.WriteAllText(Path.Combine(dir, "locked"), "");
            // The copy is built elsewhere and moved in whole, so the devices folder never holds a
            // half-copied phone.
            Directory.Move(dir, Path.Combine(TestEnv.Devices, udid));
            return Path.Combine(TestEnv.Devices, udid);
        }

        static Device Find(string name)
        {
            return Manager.Devices.Values.FirstOrDefault(d => d.Name == name);
        }

        [Fact]
        public void PhoneAddedAndRemovedUpdatesDevices()
        {
            int connects = _connects, disconnects = _disconnects;
            var phone = AddPhone("added", "Телефон 1");
            // WaitFor polls up to 100 times at 100 ms each, so a phone has about ten seconds to
            // appear.
            Assert.True(TestEnv.WaitFor(() => _connects > connects && Find("Телефон 1") != null));

            Directory.Delete(phone, true);
            Assert.True(TestEnv.WaitFor(() => _disconnects > disconnects && Find("Телефон 1") == null));
        }

        [Fact]
        public void LockedPhoneGetsItsNameAfterPairing()
        {
            int updates = _updates;
            var phone = AddPhone("locked", "Телефон 2", locked: true);
            // While locked, the phone is listed under the placeholder name instead of its own.
            Assert.True(TestEnv.WaitFor(() => Find("Заблокированное устройство") != null));

            File.Delete(Path.Combine(phone, "locked"));
            Assert.True(TestEnv.WaitFor(() => _updates > updates && Find("Телефон 2") != null));
            // After pairing, no entry keeps the placeholder, so the locked entry was renamed
            // rather than joined by a second one.
            Assert.Null(Find("Заблокированное устройство"));
            Directory.Delete(phone, true);

            // One whose properties can't be read once it is unlocked stays locked.
            phone = AddPhone("unreadable", "Телефон 0", locked: true);
            // Without lockdown.plist, the phone's properties can't be read.
            File.Delete(Path.Combine(phone, "lockdown.plist"));
            Assert.True(TestEnv.WaitFor(() => Find("Заблокированное устройство") != null));
            updates = _updates;
            File.Delete(Path.Combine(phone, "locked"));
            Assert.True(TestEnv.WaitFor(() => _updates > updates));
            // The update event still fires, but the phone keeps the placeholder name.
            Assert.NotNull(Find("Заблокированное устройство"));
            Directory.Delete(phone, true);
            Assert.True(TestEnv.WaitFor(() => Find("Заблокированное устройство") == null));
        }

        [Fact]
        public void TwoPhonesShowTheirOwnNamesAndApps()
        {
            var first = AddPhone("first", "Телефон 3");
            var second = AddPhone("second", "Телефон 4");
            Assert.True(TestEnv.WaitFor(() => Find("Телефон 3") != null && Find("Телефон 4") != null));
            // The app list is emptied after the phone connected, so the assertion below shows
            // AppBundles reads the apps at call time.
            File.WriteAllText(Path.Combine(second, "apps.plist"), "<plist><array/></plist>");

            // AppBundles maps bundle id to display name, in the order of the sample's app list.
            Assert.Equal(new[] { "ru.example.edelivery", "com.apple.mobilesafari", "com.example.notes" }, Find("Телефон 3").AppBundles().Keys);
            Assert.Equal("Заметки", Find("Телефон 3").AppBundles()["com.example.notes"]);
            Assert.Empty(Find("Телефон 4").AppBundles());
            Directory.Delete(first, true);
            Directory.Delete(second, true);
        }

        [Fact]
        public void ExportToDeviceThenDeleteExport()
        {
            TestEnv.AddContainer("REGISTRY", "Кузнецов", "key data of Кузнецов");
            var phone = AddPhone("export", "Телефон 5");
            Assert.True(TestEnv.WaitFor(() => Find("Телефон 5") != null));
            var device = Find("Телефон 5");
            var exported = Path.Combine(TestEnv.NewDir("export"), "cspexport");
            Assert.True(new Job().ExportContainer(@"\\.\REGISTRY\Кузнецов", "пароль", exported));

            // The two apps expect the export in different places, one under Documents and one at
            // the app's root.
            foreach (var path in new[] { "apps/ru.example.edelivery/Documents/cspexport", "apps/com.example.notes/cspexport" })
            {
                var app = path.Split('/')[1];
                var log = TestEnv.Log(job => job.ExportContainerToDevice(device, app, @"\\.\REGISTRY\Кузнецов", "пароль"));
                Assert.Equal("Копирование завершено", log[log.Count - 1]);
                // The bytes on the phone must equal a separate export of the same container with
                // the same password, so this test relies on exports being repeatable.
                Assert.Equal(File.ReadAllBytes(exported), File.ReadAllBytes(Path.Combine(phone, path)));

                log = TestEnv.Log(job => job.DeleteExport(device, app));
                Assert.Equal("Данные удалены", log[log.Count - 1]);
                Assert.False(File.Exists(Path.Combine(phone, path)));
            }

            // The third app is in the phone's app list, yet connecting to it fails, and that
            // failure is the last log line.
            var notInstalled = TestEnv.Log(job => job.ExportContainerToDevice(device, "com.apple.mobilesafari", @"\\.\REGISTRY\Кузнецов", "пароль"));
            Assert.Equal("Не удалось подключиться к приложению", notInstalled[notInstalled.Count - 1]);
            Directory.Delete(phone, true);
        }
    }
}
