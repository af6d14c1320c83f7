using System;
using System.IO;
using PrireVex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrireVex.Tests
{
    /// <summary>
    /// Updater'ın işleri: başlangıç güncellemesi ve periyodik güncelleme kontrolü.
    /// Her test boş bir çalışma dizininde çalışır.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private readonly string EskiDizin = Directory.GetCurrentDirectory();
        private readonly string CalismaDizini = YeniDizin();

        public UpdaterTests()
        {
            Directory.SetCurrentDirectory(CalismaDizini);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(EskiDizin);
        }

        private static string YeniDizin()
        {
            string dizin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dizin);
            return dizin;
        }

        [Fact]
        public void Basla_YapilandirmaYoksa_FalseDoner()
        {
            Assert.False(new Updater(false).Basla());
        }
    }
}
