/*
 * Runs Job's export and import of key containers against the test key store, where each container
 * is a folder Keys/READER/NAME holding a key file and, once imported with a PIN, a pin file. Each
 * case reads the Job's log lines through TestEnv.Log and then checks the folders.
 */
using System.Collections.Generic;
using System.IO;
using DocumentManager2;
using Xunit;

namespace EDSExport.Tests
{
    public class ContainerTests
    {
        [Fact]
        public void ExportToFileThenImportUnderNewNameAndPin()
        {
            // The container is then reachable as \\.\REGISTRY\Петров, the reader folder giving the
            // part after \\.\.
            TestEnv.AddContainer("REGISTRY", "Петров", "key data of Петров");
            var file = Path.Combine(TestEnv.NewDir("export"), "cspexport");

            var log = TestEnv.Log(job => job.ExportContainerToFile(@"\\.\REGISTRY\Петров", "пароль", file));
            Assert.Equal("Экспортирование контейнера завершено", log[log.Count - 1]);
            // The export file must not hold the key text in plain form.
            Assert.DoesNotContain("key data", File.ReadAllText(file));

            // The name as MainForm.ImportFromFile hands it on.
            log = TestEnv.Log(job => job.ImportContainerFromFile(@"REGISTRY\Петров копия", "1234", "пароль", file));
            Assert.Equal("Импортирование контейнера завершено", log[log.Count - 1]);
            // The import name has no \\.\ prefix, and the new container lands in its own folder
            // with the PIN "1234" written to its pin file.
            var imported = Path.Combine(TestEnv.Keys, "REGISTRY", "Петров копия");
            Assert.Equal("key data of Петров", File.ReadAllText(Path.Combine(imported, "key")));
            Assert.Equal("1234", File.ReadAllText(Path.Combine(imported, "pin")));
        }

        [Fact]
        public void ImportFailuresAreLoggedAndCreateNothing()
        {
            TestEnv.AddContainer("REGISTRY", "Сидоров", "key data of Сидоров");
            var dir = TestEnv.NewDir("import");
            var file = Path.Combine(dir, "cspexport");
            // This export, made with the password "right", feeds the failure cases below.
            Assert.True(new Job().ExportContainer(@"\\.\REGISTRY\Сидоров", "right", file));

            var log = TestEnv.Log(job => job.ImportContainerFromFile(@"REGISTRY\Сидоров 2", "1", "wrong", file));
            Assert.Contains("Неверный пароль для расшифровки ключа", log);
            // A wrong password must leave no half-made container folder behind.
            Assert.False(Directory.Exists(Path.Combine(TestEnv.Keys, "REGISTRY", "Сидоров 2")));

            log = TestEnv.Log(job => job.ImportContainerFromFile(@"REGISTRY\Сидоров 2", "1", "right", Path.Combine(dir, "missing")));
            Assert.Contains("Не найден файл с данными", log);

            File.WriteAllText(Path.Combine(dir, "other"), "not an export");
            log = TestEnv.Log(job => job.ImportContainerFromFile(@"REGISTRY\Сидоров 2", "1", "right", Path.Combine(dir, "other")));
            Assert.Contains("Не удалось загрузить файл с данными", log);

            // A container that exists already stays as it was.
            log = TestEnv.Log(job => job.ImportContainerFromFile(@"\\.\REGISTRY\Сидоров", "1", "right", file));
            Assert.StartsWith("Не удалось импортировать контейнер", log[log.Count - 1]);
            // No pin file appears, which shows the existing container was not overwritten.
            Assert.False(File.Exists(Path.Combine(TestEnv.Keys, "REGISTRY", "Сидоров", "pin")));
        }

        [Fact]
        public void ExportOfMissingContainerFails()
        {
            var file = Path.Combine(TestEnv.NewDir("export"), "cspexport");
            bool result = true;
            var log = TestEnv.Log(job => result = job.ExportContainer(@"\\.\REGISTRY\Нет такого", "пароль", file));
            Assert.False(result);
            // A missing container produces exactly one log line, the export error.
            Assert.StartsWith("Ошибка при экспорте ", Assert.Single(log));
        }

        [Fact]
        public void ListContainersReportsTheStore()
        {
            TestEnv.AddContainer("FLASH", "Иванов И.И.", "key");
            var names = new List<string>();
            Assert.True(SignFile.list_containers(name => { names.Add(name); return true; }));
            // Names come back in the full \\.\READER\NAME form.
            Assert.Contains(@"\\.\FLASH\Иванов И.И.", names);
        }
    }
}
