// Stand-in for Microsoft SQL Server: a small TDS 7.4 server that serves the one table PrireVex reads,
// tbl_moduller, whose rows are the files of a folder. Usage: mono SqlServer.exe PORT FOLDER
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    /// <summary>
    /// Serves rows of tbl_moduller over TDS on the loopback interface, with one thread per accepted
    /// connection, and builds each row from a file in the folder given on the command line. On each
    /// connection it answers PRELOGIN, then login, then SELECT queries in the order they arrive.
    /// </summary>
    class Program
    {
        /// <summary>
        /// tbl_moduller'in kolonları (tbl_moduller.sql) ve TDS tip bilgileri.
        /// </summary>
        static readonly string[] Kolonlar = { "ID", "ModulDosyaAdi", "VersiyonNumarasi", "Dosya" };
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly byte[] NvarcharTipi = new byte[] { 0xE7, 0x40, 0x1F }.Concat(Collation).ToArray();
        static readonly byte[][] KolonTipleri = { new byte[] { 0x24, 16 }, NvarcharTipi, NvarcharTipi, new byte[] { 0xA5, 0xFF, 0xFF } };

        static void Main(string[] args)
        {
            TcpListener dinleyici = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            dinleyici.Start();
            while (true)
            {
                TcpClient istemci = dinleyici.AcceptTcpClient();
                new Thread(() => Oturum(istemci, args[1])).Start();
            }
        }

        /// <summary>
        /// Bir bağlantının mesajlarını sırayla cevaplar; bağlantı kapanınca biter.
        /// </summary>
        static void Oturum(TcpClient istemci, string klasor)
        {
            try
            {
                using (istemci)
                {
                    NetworkStream akis = istemci.GetStream();
                    while (true)
                    {
                        byte tip;
                        byte[] mesaj = MesajOku(akis, out tip);
                        MemoryStream cevap = new MemoryStream();
                        BinaryWriter yazici = new BinaryWriter(cevap);
                        if (tip == 0x12)
                            // PRELOGIN: VERSION, ENCRYPTION = 0x02 (not supported, no TLS)
                            yazici.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                        else if (tip == 0x10)
                            GirisOnayla(yazici);
                        else
                            Sorgula(tip, mesaj, klasor, yazici);
                        MesajGonder(akis, cevap.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                // bağlantı kapandı ya da desteklenmeyen bir istek geldi
            }
        }

        /// <summary>
        /// Paketleri EOM bitine kadar okuyup bir mesaj yapar.
        /// </summary>
        static byte[] MesajOku(Stream akis, out byte tip)
        {
            MemoryStream mesaj = new MemoryStream();
            byte[] baslik = new byte[8];
            do
            {
                TamOku(akis, baslik);
                byte[] govde = new byte[(baslik[2] << 8 | baslik[3]) - 8];
                TamOku(akis, govde);
                mesaj.Write(govde, 0, govde.Length);
            }
            while ((baslik[1] & 0x01) == 0);
            tip = baslik[0];
            return mesaj.ToArray();
        }

        static void TamOku(Stream akis, byte[] tampon)
        {
            for (int okunan = 0; okunan < tampon.Length; )
            {
                int n = akis.Read(tampon, okunan, tampon.Length - okunan);
                if (n == 0)
                    throw new EndOfStreamException();
                okunan += n;
            }
        }

        /// <summary>
        /// Cevabı 4096 baytlık paketlere bölerek gönderir (tip 0x04, son pakette EOM).
        /// </summary>
        static void MesajGonder(Stream akis, byte[] cevap)
        {
            int konum = 0;
            byte paketNo = 1;
            do
            {
                int uzunluk = Math.Min(4088, cevap.Length - konum);
                byte son = (byte)(konum + uzunluk == cevap.Length ? 0x01 : 0x00);
                akis.Write(new byte[] { 0x04, son, (byte)((uzunluk + 8) >> 8), (byte)(uzunluk + 8), 0, 0, paketNo++, 0 }, 0, 8);
                akis.Write(cevap, konum, uzunluk);
                konum += uzunluk;
            }
            while (konum < cevap.Length);
        }

        /// <summary>
        /// Her girişi kabul eder: LOGINACK, ENVCHANGE (collation), DONE.
        /// </summary>
        static void GirisOnayla(BinaryWriter yazici)
        {
            byte[] program = Encoding.Unicode.GetBytes("SqlServer");
            yazici.Write((byte)0xAD);
            yazici.Write((short)(10 + program.Length));
            yazici.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(program.Length / 2) });
            yazici.Write(program);
            yazici.Write(new byte[] { 1, 0, 0, 0 });
            yazici.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            yazici.Write(Collation);
            yazici.Write((byte)0);
            Bitir(yazici, 0xFD, 0, 0);
        }

        /// <summary>
        /// SQL batch ya da sp_executesql RPC olarak gelen
        /// SELECT kolonlar FROM tbl_moduller [WHERE kolon=@parametre] sorgusunu çalıştırır.
        /// </summary>
        static void Sorgula(byte tip, byte[] mesaj, string klasor, BinaryWriter yazici)
        {
            BinaryReader okuyucu = new BinaryReader(new MemoryStream(mesaj));
            okuyucu.ReadBytes(okuyucu.ReadInt32() - 4);
            string sorgu = null;
            Dictionary<string, object> parametreler = new Dictionary<string, object>();
            if (tip == 0x01)
                sorgu = Encoding.Unicode.GetString(okuyucu.ReadBytes(mesaj.Length));
            else
            {
                // FF FF, sp_executesql'in numarası ve seçenekler; ilk parametre sorgunun kendisi
                okuyucu.ReadBytes(6);
                while (okuyucu.BaseStream.Position < mesaj.Length)
                {
                    string ad = Encoding.Unicode.GetString(okuyucu.ReadBytes(okuyucu.ReadByte() * 2));
                    object deger = ParametreOku(okuyucu);
                    if (sorgu == null)
                        sorgu = (string)deger;
                    else
                        parametreler[ad] = deger;
                }
            }
            Match eslesme = Regex.Match(sorgu, @"^\s*SELECT\s+(.+?)\s+FROM\s+tbl_moduller(\s+WHERE\s+(\w+)\s*=\s*(@\w+))?\s*$", RegexOptions.IgnoreCase);
            // Any query outside this single SELECT form throws here, which ends the session and
            // closes the connection. SQL Server would instead reply with an error token and keep
            // the connection open.
            if (!eslesme.Success)
                throw new NotSupportedException(sorgu);
            int[] secilenler = eslesme.Groups[1].Value.Split(',').Select(k => Array.IndexOf(Kolonlar, k.Trim())).ToArray();

            yazici.Write((byte)0x81);
            yazici.Write((short)secilenler.Length);
            foreach (int kolon in secilenler)
            {
                yazici.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
                yazici.Write(KolonTipleri[kolon]);
                yazici.Write((byte)Kolonlar[kolon].Length);
                yazici.Write(Encoding.Unicode.GetBytes(Kolonlar[kolon]));
            }
            int filtreKolonu = Array.IndexOf(Kolonlar, eslesme.Groups[3].Value);
            long satirSayisi = 0;
            foreach (string dosya in Directory.GetFiles(klasor).OrderBy(d => d))
            {
                if (eslesme.Groups[2].Success && !Equals(Deger(dosya, filtreKolonu), parametreler[eslesme.Groups[4].Value]))
                    continue;
                yazici.Write((byte)0xD1);
                foreach (int kolon in secilenler)
                    DegerYaz(yazici, Deger(dosya, kolon));
                satirSayisi++;
            }
            Bitir(yazici, (byte)(tip == 0x01 ? 0xFD : 0xFE), 0x10, satirSayisi);
        }

        /// <summary>
        /// RPC parametresinin status ve tip bilgisini geçip değerini okur: nvarchar ya da uniqueidentifier.
        /// </summary>
        static object ParametreOku(BinaryReader okuyucu)
        {
            okuyucu.ReadByte();
            if (okuyucu.ReadByte() == 0x24)
            {
                okuyucu.ReadByte();
                return okuyucu.ReadByte() == 0 ? null : (object)new Guid(okuyucu.ReadBytes(16));
            }
            okuyucu.ReadBytes(7);
            ushort uzunluk = okuyucu.ReadUInt16();
            return uzunluk == 0xFFFF ? null : Encoding.Unicode.GetString(okuyucu.ReadBytes(uzunluk));
        }

        /// <summary>
        /// Dosyanın satırındaki kolon değeri: ID dosya adının MD5'inden, VersiyonNumarasi FileVersion'dan.
        /// </summary>
        static object Deger(string dosya, int kolon)
        {
            switch (kolon)
            {
                case 0:
                    using (MD5 md5 = MD5.Create())
                        return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFileName(dosya))));
                case 1:
                    return Path.GetFileName(dosya);
                case 2:
                    return FileVersionInfo.GetVersionInfo(dosya).FileVersion;
                case 3:
                    return File.ReadAllBytes(dosya);
                default:
                    throw new NotSupportedException("kolon");
            }
        }

        /// <summary>
        /// ROW içinde bir değer: uniqueidentifier, nvarchar ya da PLP biçiminde varbinary(max).
        /// </summary>
        static void DegerYaz(BinaryWriter yazici, object deger)
        {
            if (deger is Guid)
            {
                yazici.Write((byte)16);
                yazici.Write(((Guid)deger).ToByteArray());
            }
            else if (deger is byte[])
            {
                byte[] baytlar = (byte[])deger;
                yazici.Write((long)baytlar.Length);
                if (baytlar.Length > 0)
                {
                    yazici.Write(baytlar.Length);
                    yazici.Write(baytlar);
                }
                yazici.Write(0);
            }
            else if (deger == null)
                yazici.Write((ushort)0xFFFF);
            else
            {
                byte[] metin = Encoding.Unicode.GetBytes((string)deger);
                yazici.Write((ushort)metin.Length);
                yazici.Write(metin);
            }
        }

        /// <summary>
        /// DONE ya da DONEPROC: durum, komut ve satır sayısı.
        /// </summary>
        static void Bitir(BinaryWriter yazici, byte belirtec, short durum, long satirSayisi)
        {
            yazici.Write(belirtec);
            yazici.Write(durum);
            yazici.Write((short)0);
            yazici.Write(satirSayisi);
        }
    }
}
