/*
 * Tests run PrireVex's Updater and the private Program.FormYarat against the SqlServer executable,
 * started under mono for each test that needs it. Each test instance makes two fresh temp folders.
 * One becomes the process's current directory, and the other is the module folder the server
 * lists, seeded with ElmeRenStarter.DLL. The current directory is shared by the whole process, so
 * the constructor changes it, Dispose kills the server and restores it, and parallel test runs are
 * turned off for the assembly.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PrireVex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrireVex.Tests
{
    /// <summary>
    /// PrireVex'in işleri: başlangıç güncellemesi, periyodik güncelleme kontrolü ve giriş formunun açılması.
    /// Her test boş bir çalışma dizininde çalışır; modül tablosu SqlServer stand-in'inin sunduğu ModulDizini'dir.
    /// </summary>
    public class PrireVexTests : IDisposable
    {
        private readonly string EskiDizin = Directory.GetCurrentDirectory();
        private readonly string TestDizini = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string CalismaDizini = YeniDizin();
        private readonly string ModulDizini = YeniDizin();
        private Process Sunucu;

        public PrireVexTests()
        {
            // Gives the served table exactly one row, which is the module the updater is expected
            // to download.
            File.Copy(Path.Combine(TestDizini, "ElmeRenStarter.DLL"), Path.Combine(ModulDizini, "ElmeRenStarter.DLL"));
            Directory.SetCurrentDirectory(CalismaDizini);
        }

        public void Dispose()
        {
            SunucuDurdur();
            // Drops pooled connections to the server that was just killed, so the next test, which
            // starts a new server on the same port, does not reuse a dead one.
            SqlConnection.ClearAllPools();
            Directory.SetCurrentDirectory(EskiDizin);
        }

        private static string YeniDizin()
        {
            string dizin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dizin);
            return dizin;
        }

        private void YapilandirmaKoy()
        {
            File.Copy(Path.Combine(TestDizini, "ElmeRenConfiguration.xml"), Path.Combine(CalismaDizini, "ElmeRenConfiguration.xml"));
        }

        /// <summary>
        /// Yapılandırmayı koyar, SqlServer stand-in'ini 1433 portunda ModulDizini üzerinde başlatır ve dinlemesini bekler.
        /// </summary>
        private void SunucuBaslat()
        {
            YapilandirmaKoy();
            // The executable path and the module folder are quoted so that spaces in temp paths
            // stay within single arguments.
            Sunucu = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(TestDizini, "SqlServer.exe") + "\" 1433 \"" + ModulDizini + "\"") { UseShellExecute = false });
            // Polls every 100 ms until a TCP connect succeeds. Once the 30-second deadline passes,
            // the exception filter no longer matches and the SocketException fails the test.
            for (DateTime son = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 1433))
                        return;
                }
                catch (SocketException) when (DateTime.Now < son)
                {
                }
            }
        }

        private void SunucuDurdur()
        {
            if (Sunucu != null)
            {
                // Waiting for exit ensures the process is gone before the caller goes on, for
                // example before a test expects the updater to notice that the database is
                // unreachable.
                Sunucu.Kill();
                Sunucu.WaitForExit();
                Sunucu = null;
            }
        }

        [Fact]
        public void Basla_YapilandirmaYaDaVeritabaniYoksa_FalseDoner()
        {
            // The first call runs with no configuration file, and the second has the configuration
            // but no server running; both must return false.
            Assert.False(new Updater(false).Basla());
            YapilandirmaKoy();
            Assert.False(new Updater(false).Basla());
        }

        [Fact]
        public void Basla_EksikModuluIndirir_AyniVersiyonuBirakir()
        {
            SunucuBaslat();
            string yerelDosya = Path.Combine(CalismaDizini, "ElmeRenStarter.DLL");

            Assert.True(new Updater(false).Basla());
            Assert.Equal(File.ReadAllBytes(Path.Combine(ModulDizini, "ElmeRenStarter.DLL")), File.ReadAllBytes(yerelDosya));

            // An old write time acts as a marker. If the second Basla rewrote the file, the time
            // would change, so an unchanged time shows that a module whose version matches is left
            // alone.
            DateTime eskiTarih = new DateTime(2000, 1, 1);
            File.SetLastWriteTime(yerelDosya, eskiTarih);
            Assert.True(new Updater(false).Basla());
            Assert.Equal(eskiTarih, File.GetLastWriteTime(yerelDosya));
        }

        [Fact]
        public void ZamanliKontrol_ModulEskiyse_UpdateOlusturIndirmez_VeritabaniGidinceDurur()
        {
            SunucuBaslat();
            Updater updater = new Updater(true);
            bool updateOlustu = false;
            updater.UpdateOlustu += () => updateOlustu = true;
            // Reads the private timer through reflection and shortens its interval to 100 ms so
            // the periodic check fires within the test's deadline.
            System.Windows.Forms.Timer zamanlayici = (System.Windows.Forms.Timer)typeof(Updater)
                .GetField("zamanlayici", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(updater);
            zamanlayici.Interval = 100;

            // Windows Forms timer ticks arrive only through the message loop, so the loop pumps
            // messages with DoEvents until the event fires or 30 s pass.
            Assert.False(updater.Basla());
            for (DateTime son = DateTime.Now.AddSeconds(30); !updateOlustu && DateTime.Now < son; )
                Application.DoEvents();
            Assert.True(updateOlustu);
            Assert.False(File.Exists(Path.Combine(CalismaDizini, "ElmeRenStarter.DLL")));

            SunucuDurdur();
            for (DateTime son = DateTime.Now.AddSeconds(30); zamanlayici.Enabled && DateTime.Now < son; )
                Application.DoEvents();
            Assert.False(zamanlayici.Enabled);
        }

        [Fact]
        public void FormYarat_StarterYoksaHatayiGosterir_IndirilenStarterdanGirisFormunuAcar()
        {
            MethodInfo formYarat = typeof(Updater).Assembly.GetType("PrireVex.Program")
                .GetMethod("FormYarat", BindingFlags.NonPublic | BindingFlags.Static);
            bool hataGosterildi = false;
            using (System.Windows.Forms.Timer kapatici = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // Closes the first open form and records that one appeared, so the error display
                // FormYarat produces without a starter does not hold up the test.
                kapatici.Tick += (s, e) =>
                {
                    if (Application.OpenForms.Count > 0)
                    {
                        hataGosterildi = true;
                        Application.OpenForms[0].Close();
                    }
                };
                kapatici.Start();
                Assert.Null(formYarat.Invoke(null, null));
            }
            Assert.True(hataGosterildi);

            SunucuBaslat();
            // Basla downloads ElmeRenStarter.DLL into the working directory, and FormYarat can
            // then load the login form type from it.
            Assert.True(new Updater(false).Basla());
            using (Form form = (Form)formYarat.Invoke(null, null))
                Assert.Equal("ElmeRenHBYSGirisForm", form.GetType().Name);
        }
    }
}
