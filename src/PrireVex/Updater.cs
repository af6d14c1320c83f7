/*
 * Keeps module files in the working directory in step with versions stored in the tbl_moduller
 * database table. The connection string comes from an XML config file next to the application, is
 * decrypted with TripleDES and is cached after the first read. With the timer off, Basla calls
 * ListeCek once, which fills GuncelleneceklerListesi with outdated modules and has Guncelle
 * overwrite them from the table's blobs. With the timer on, ListeCek runs every 30 minutes and
 * only raises UpdateOlustu, leaving the download to others.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace PrireVex
{
    public class Updater
    {
        public delegate void OnUpdateOlustu();
        /// <summary>
        /// Raised only in timer mode, and only when at least one module's version differs from the
        /// table.
        /// </summary>
        public event OnUpdateOlustu UpdateOlustu;
        /// <summary>
        /// Built once at construction from the working directory at that moment, while module file
        /// paths are rebuilt from the current directory on every use.
        /// </summary>
        string configFilPath = Directory.GetCurrentDirectory() + "\\ElmeRenConfiguration.xml";
        /// <summary>
        /// Shared state: ListeCek clears and refills it on each check, and Guncelle downloads
        /// exactly the entries it holds.
        /// </summary>
        private List<ModulTanim> GuncelleneceklerListesi = new List<ModulTanim>();
        //Sifrelemeli Security veritabaný baðlantý bilgisi
        private string connStr = "";
        bool ZamanlayiciStart = false;
        /// <summary>
        /// A Windows Forms timer delivers ticks through the message loop, so in timer mode checks
        /// fire only once a loop such as Application.Run is running.
        /// </summary>
        System.Windows.Forms.Timer zamanlayici = null;
        /// <summary>
        /// Constructor metodu
        /// </summary>
        public Updater(bool prmZamanlayiciCalissinmi)
        {
            ZamanlayiciStart = prmZamanlayiciCalissinmi;
            zamanlayici = new System.Windows.Forms.Timer();
            // 30 × 60 × 1000 = 1,800,000 ms between checks.
            zamanlayici.Interval = 30 * 60 * 1000;//her 30 dakikada 1 versiyon kontrolü yapsýn
            zamanlayici.Tick += new EventHandler(ZamanliCalistir);
        }
        /// <summary>
        /// Uygulamanýn baþýnda çaðrýlmasý gereken fonksiyon :)
        /// ucagýnda return ifadesi Startýn modül yüklenip yüklenmeme koþulunu teþkil eder.
        /// </summary>
        /// <returns>bool Start</returns>
        public bool Basla()
        {
            try
            {
                bool Start=false;
                // Timer mode only starts the timer: the first check waits for the first tick and
                // Start stays false.
                if (ZamanlayiciStart)
                    zamanlayici.Start();
                else
                {
                    // One-shot mode checks and downloads synchronously; any exception from the
                    // database, config or file writes lands in the catch and yields false.
                    ListeCek();
                    Start = true;
                }
                return Start;
            }
            catch (Exception)
            {
                zamanlayici.Stop();
                return false;
            }
        }

        /// <summary>
        /// Xml dosyasýndan okunan þifreli metni çözmek için.
        /// </summary>
        private string Decrypt(string source, string key, bool useHashing)
        {
            try
            {
                byte[] keyArray;
                // The source must be valid Base64, otherwise FormatException is raised before any
                // decryption.
                byte[] toDecryptArray = Convert.FromBase64String(source);
                // With hashing the key becomes a 16-byte MD5 digest, a valid two-key TripleDES
                // length; without it the raw UTF-8 bytes must already be 16 or 24 bytes or the Key
                // setter throws.
                if (useHashing)
                {
                    MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                    keyArray = hashmd5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                    hashmd5.Clear();
                }
                else
                    keyArray = System.Text.Encoding.UTF8.GetBytes(key);

                TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                tdes.Key = keyArray;
                tdes.Mode = CipherMode.ECB;
                // ECB mode with the provider's default PKCS7 padding, which TransformFinalBlock
                // removes; a wrong key or corrupt data usually surfaces as a
                // CryptographicException from the padding check.
                ICryptoTransform cTransform = tdes.CreateDecryptor();
                byte[] resultArray =
                cTransform.TransformFinalBlock(toDecryptArray, 0,
                toDecryptArray.Length);
                tdes.Clear();
                return System.Text.Encoding.UTF8.GetString(resultArray);
            }
            catch
            {
                throw;
            }
        }
        private string DecryptValue(string str)
        {
            try
            {
                // Every config value is decrypted with this same fixed key and with hashing on.
                return Decrypt(str, "", true);
            }
            catch
            {
                throw;
            }
        }
        private string GuvenlikVeriTabaniBaglantiBilgisi()
        {
            try
            {
                //xml den þifreli connstr aldýðýmýz yer burasý
                //xml ayýrýmý için ElmeRenSecurity kelimesini gireriz...
                if (connStr == "")
                    connStr = GetItemByProjectAndItemName("ElmeRenSecurity", "security");
                return connStr;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Xml dokümnaný yükle.
        /// </summary>
        private XmlDocument GetXMLDoc()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // The file is reloaded on every call, so edits are picked up; a missing or
                // malformed file throws.
                xmlDoc.Load(configFilPath);
                return xmlDoc;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Xml içerisinden modüller ile ilgili bilgileri ve condition stringlerini okumak için.
        /// </summary>
        private string GetItemByProjectAndItemName(string projectName, string itemName)
        {
            try
            {
                string result = "";
                XmlDocument xmlDoc = GetXMLDoc();
                // Every Project element needs a name attribute, and each child of a matching
                // project needs name and value attributes; a comment or text child has no
                // attributes and would throw.
                XmlNodeList projectList = xmlDoc.GetElementsByTagName("Project");
                for (int i = 0; i < projectList.Count; i++)
                {
                    string aProjectName = projectList[i].Attributes["name"].Value;
                    if (aProjectName == projectName)
                    {
                        if (projectList[i].HasChildNodes)
                        {
                            XmlNodeList childNodes = projectList[i].ChildNodes;

                            for (int k = 0; k < childNodes.Count; k++)
                            {
                                if (itemName == childNodes[k].Attributes["name"].Value)
                                {
                                    // The first matching child in document order wins and only its
                                    // value is decrypted; with no matching project or item the
                                    // result stays empty.
                                    result = DecryptValue(childNodes[k].Attributes["value"].Value);
                                    return result;
                                }
                            }
                        }
                    }
                }
                return result;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Çalýþma dizinindeki dosya versiyonunu okumak
        /// </summary>
        private string DosyaVersiyonOku(string prmDosyaAdi)
        {
            try
            {
                if (System.IO.File.Exists(Directory.GetCurrentDirectory() + "\\" + prmDosyaAdi))
                {
                    System.Diagnostics.FileVersionInfo Info = System.Diagnostics.FileVersionInfo.GetVersionInfo(Directory.GetCurrentDirectory() + "\\" + prmDosyaAdi);
                    // A file without a version resource yields no FileVersion string, which
                    // VersiyonKontrol cannot split.
                    return Info.FileVersion;
                }
                else
                {
                    return "0.0.0.0";
                }
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Yerel dizindeki dosya versiyonu ile sqlden çekilen versiyonu karþýlaþtýrýr.Farklýysa true,aynýysa false döndürür.
        /// </summary>
        private bool VersiyonKontrol(string DosyaVersiyon, string SqlVersiyon)
        {
            try
            {
                bool Guncellensinmi = false;

                string[] DosyaVersiyonSplit = DosyaVersiyon.Split('.');
                string[] NetworkVersionSplit = SqlVersiyon.Split('.');

                if (DosyaVersiyonSplit[0] != NetworkVersionSplit[0])
                    Guncellensinmi = true;
                else if (DosyaVersiyonSplit[1] != NetworkVersionSplit[1])
                    Guncellensinmi = true;
                else if (DosyaVersiyonSplit[2] != NetworkVersionSplit[2])
                    Guncellensinmi = true;
                else if (DosyaVersiyonSplit[3] != NetworkVersionSplit[3])
                    Guncellensinmi = true;

                return Guncellensinmi;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Modül tanýmlarýný güvenlik veritabanýndan çeker...
        /// </summary>
        private List<ModulTanim> ListeCek()
        {
            // Created outside the try so the finally can close it; a failure reading the
            // connection string propagates before any connection exists.
            SqlConnection conn = new SqlConnection(GuvenlikVeriTabaniBaglantiBilgisi());
            try
            {
                List<ModulTanim> ModulTanimListesi = new List<ModulTanim>();
                // Cleared before the query so entries from an earlier tick cannot linger; if the
                // query fails, the list stays empty.
                GuncelleneceklerListesi.Clear();
                SqlCommand command = new SqlCommand("SELECT ID,ModulDosyaAdi,VersiyonNumarasi FROM tbl_moduller", conn);
                conn.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // ID must be a uniqueidentifier and the other two columns strings; a NULL
                        // in any of them makes the typed getter throw.
                        ModulTanimListesi.Add(new ModulTanim()
                        { 
                            ID = reader.GetGuid(0),
                            DosyaAdi = reader.GetString(1),
                            VersiyonNumarasi = reader.GetString(2),
                        });
                    }
                    reader.Close();
                }
                foreach (ModulTanim item in ModulTanimListesi)
                {
                    // The reader is already closed here, so the version checks run without holding
                    // the result set open.
                    if (VersiyonKontrol(DosyaVersiyonOku(item.DosyaAdi), item.VersiyonNumarasi))
                        GuncelleneceklerListesi.Add(item);
                }
                // Only one-shot mode downloads here; in timer mode this class never calls Guncelle
                // and leaves the update to UpdateOlustu subscribers.
                if (ZamanlayiciStart == false)
                    Guncelle();
                else
                    if(GuncelleneceklerListesi.Count>0)
                        if(UpdateOlustu!=null)
                            UpdateOlustu();
                return ModulTanimListesi;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                conn.Close();
            }
        }
        /// <summary>
        /// Listede bulunun güncellemeleri uygulamaya uygular.
        /// </summary>
        private bool Guncelle()
        {
            try
            {
                bool Guncelleme = false;
                // One connection is reused for every module: it is opened per item and closed in
                // the inner finally so the next iteration can open it again.
                SqlConnection conn = new SqlConnection(GuvenlikVeriTabaniBaglantiBilgisi());
                foreach (ModulTanim item in GuncelleneceklerListesi)
                {
                    try
                    {
                        // The blob is fetched by ID for outdated modules only, so up-to-date files
                        // are not transferred.
                        SqlCommand command = new SqlCommand("SELECT Dosya FROM tbl_moduller WHERE ID=@ID", conn);
                        command.Parameters.AddWithValue("@ID", item.ID);
                        conn.Open();
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if (!reader.IsDBNull(0))
                                {
                                    // A NULL blob leaves the existing file untouched.
                                    MemoryStream asssource = new MemoryStream((byte[])reader["Dosya"]);
                                    // Opening the writer creates or truncates the target file, and
                                    // the bytes go straight to its underlying stream, bypassing
                                    // the writer's text encoding.
                                    using (StreamWriter writer = new StreamWriter(Directory.GetCurrentDirectory() + "\\" + item.DosyaAdi))
                                    {
                                        asssource.WriteTo(writer.BaseStream);
                                        writer.Close();
                                    }
                                }
                            }
                            reader.Close();
                        }
                    }
                    finally
                    {
                        // If a write fails, the exception leaves the loop: files already written
                        // stay replaced and the remaining modules are skipped.
                        conn.Close();
                    }
                }
                return Guncelleme;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Timer tick handler: one failed check stops the timer, and checks resume only if Basla
        /// starts it again.
        /// </summary>
        private void ZamanliCalistir(Object sender, EventArgs e)
        {
            try
            {
                ListeCek();
            }
            catch
            {
                zamanlayici.Stop();
            }
        }
    }

    /// <summary>
    /// Modül ile ilgili tanýmlarýn tutulduðu yerdir.
    /// </summary>
    public class ModulTanim
    {
        /// <summary>
        /// Holds one tbl_moduller row: ID keys the blob query in Guncelle, DosyaAdi is resolved
        /// against the working directory, and VersiyonNumarasi is compared part by part with the
        /// file's version.
        /// </summary>
        private Guid _ID;
        private string _DosyaAdi;
        private string _VersiyonNumarasi;

        public Guid ID
        {
            get { return _ID; }
            set { _ID = value; }
        }
        public string DosyaAdi
        {
            get { return _DosyaAdi; }
            set { _DosyaAdi = value; }
        }
        public string VersiyonNumarasi
        {
            get { return _VersiyonNumarasi; }
            set { _VersiyonNumarasi = value; }
        }
    }
}
