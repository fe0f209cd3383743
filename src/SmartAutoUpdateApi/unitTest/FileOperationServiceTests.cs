/*
 * Exercises FileOperationService against real files under a fresh temporary directory. One test
 * builds a ZIP archive under a .rar name and expects extraction with the ".rar" extension to
 * reproduce its tree, while ".7z" is rejected with NotSupportedException. The other copies one
 * tree twice, as a deploy and as a backup, and checks which of appsettings.json and
 * app_offline.htm survive each copy.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;
using SmartAutoUpdateApi.service;
using Xunit;

namespace SmartAutoUpdateApi.unitTest
{
    public class FileOperationServiceTests
    {
        private readonly FileOperationService _service = new(NullLogger<FileOperationService>.Instance);
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own temporary
        /// root.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;

        [Fact]
        public void ExtractPackage_RarViaSharpCompressEOutraExtensaoRecusada()
        {
            var source = Directory.CreateDirectory(Path.Combine(_root, "origem", "bin")).Parent!.FullName;
            File.WriteAllText(Path.Combine(source, "bin", "app.dll"), "binario");
            var package = Path.Combine(_root, "pacote.rar");
            // The archive is ZIP-formatted despite its .rar name, so a passing test shows the
            // ".rar" path reads this ZIP content.
            ZipFile.CreateFromDirectory(source, package);

            _service.ExtractPackage(package, Directory.CreateDirectory(Path.Combine(_root, "destino")).FullName, ".rar");

            Assert.Equal("binario", File.ReadAllText(Path.Combine(_root, "destino", "bin", "app.dll")));
            // The extension argument, not the file name, picks the extractor, so the same package
            // is refused once ".7z" is passed.
            Assert.Throws<NotSupportedException>(() => _service.ExtractPackage(package, Path.Combine(_root, "outro"), ".7z"));
        }

        [Fact]
        public void CopyDirectory_IgnoraAppSettingsForaDoBackupEAppOfflineSempre()
        {
            var source = Directory.CreateDirectory(Path.Combine(_root, "origem", "sub")).Parent!.FullName;
            foreach (var file in new[] { "appsettings.json", "app_offline.htm", Path.Combine("sub", "x.txt") })
                File.WriteAllText(Path.Combine(source, file), file);

            _service.CopyDirectory(source, Path.Combine(_root, "deploy"), false);
            // The third argument marks the backup copy: only then is appsettings.json kept, while
            // app_offline.htm is dropped in both modes.
            _service.CopyDirectory(source, Path.Combine(_root, "backup"), true);

            Assert.True(File.Exists(Path.Combine(_root, "deploy", "sub", "x.txt")));
            Assert.False(File.Exists(Path.Combine(_root, "deploy", "appsettings.json")));
            Assert.True(File.Exists(Path.Combine(_root, "backup", "appsettings.json")));
            Assert.False(File.Exists(Path.Combine(_root, "deploy", "app_offline.htm")) || File.Exists(Path.Combine(_root, "backup", "app_offline.htm")));
        }
    }
}
