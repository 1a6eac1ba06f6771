/*
 * Drives SeldeLor over a card held as plain files in a temporary folder that the DALDADOR_CARD_DIR
 * variable points at. The constructor writes the reader list, the MRZ fields and several data
 * group files, and each test adds what else it needs before reading. Most calls only work after
 * Open, which connects to a listed reader and then runs BAC with the MRZ information. The tests
 * check that reads and getters stay empty or fail before that, and return the file contents,
 * parsed values or status codes after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace Readers.Tests
{
	// Each test reads a card folder of its own through SeldeLor on the DaldaDor stand-in.
	public class SeldeLorTests : IDisposable
	{
		/// <summary>
		/// It is the DocNum, BirthDate and ValidityDate values written below, each followed by one
		/// more character. Changing that final character to 8 makes BAC fail.
		/// </summary>
		const string MrzInfos = "L898902C3674081221204159";
		readonly string card = Path.Combine(Path.GetTempPath(), "card-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Saved so that Dispose can put the variable back as it was before the test.
		/// </summary>
		readonly string previousCard = Environment.GetEnvironmentVariable("DALDADOR_CARD_DIR");
		readonly SeldeLor.SeldeLor reader;

		public SeldeLorTests()
		{
			Directory.CreateDirectory(card);
			// Listed out of order so that the first test can show ListReaders returns the names
			// sorted.
			Write("Readers", "Reader B\nReader A\n");
			Write("DocNum", "L898902C3");
			Write("BirthDate", "740812");
			// Written with a trailing newline, yet BAC in Open still succeeds against it.
			Write("ValidityDate", "120415\n");
			foreach (string file in new[] { "DG1", "DG2", "DG11", "DG14", "EF_SOD" })
				File.WriteAllBytes(Path.Combine(card, file), Encoding.ASCII.GetBytes("content of " + file));
			Environment.SetEnvironmentVariable("DALDADOR_CARD_DIR", card);
			reader = new SeldeLor.SeldeLor();
		}

		public void Dispose()
		{
			Directory.Delete(card, true);
			Environment.SetEnvironmentVariable("DALDADOR_CARD_DIR", previousCard);
		}

		void Write(string aFile, string aText)
		{
			File.WriteAllText(Path.Combine(card, aFile), aText);
		}

		void Open()
		{
			// connect returns 0 for a reader named in the Readers file, and BAC then needs the
			// matching MrzInfos.
			Assert.Equal(0, reader.connect("Reader A"));
			Assert.True(reader.establishBAC(MrzInfos));
		}

		[Fact]
		public void ListReadersGivesTheNamesSortedOrThrowsWithNone()
		{
			Assert.Equal(new[] { "Reader A", "Reader B" }, reader.ListReaders());
			Write("Readers", "");
			// An empty Readers file makes ListReaders throw SCardException rather than return an
			// empty array.
			Assert.Throws<SeldeLor.SCardException>(() => reader.ListReaders());
		}

		[Fact]
		public void ConnectTakesAListedReaderAndDisconnectEndsTheSession()
		{
			// An unlisted reader gives this error code as a return value, while a null name throws
			// an Exception with a "Please connect" message.
			Assert.Equal(unchecked((int)0x80100009), reader.connect("Reader C"));
			Exception ex = Assert.Throws<Exception>(() => reader.connect(null));
			Assert.Contains("Please connect", ex.Message);
			Open();
			reader.disconnect();
			// After disconnect the session is gone, so reads return -1 and BAC fails again.
			Assert.Equal(-1, reader.readDG1());
			Assert.False(reader.establishBAC(MrzInfos));
		}

		[Fact]
		public void EstablishBacNeedsTheCardsMrzInformation()
		{
			Assert.False(reader.establishBAC(MrzInfos));
			Assert.Equal(0, reader.connect("Reader B"));
			Assert.False(reader.establishBAC("L898902C3674081221204158"));
			Assert.False(reader.establishBAC(""));
			Assert.True(reader.establishBAC(MrzInfos));
		}

		[Fact]
		public void ReadDataGroupsGiveTheirCodes()
		{
			Assert.Equal(-1, reader.readDG1());
			Assert.False(reader.readEF_SOd());
			Open();
			// A read returns 2 for each data group whose file the constructor wrote (DG1, DG2,
			// DG11, DG14) and -1 where there is no file.
			Assert.Equal(new[] { 2, 2, -1, -1, -1, 2, -1, -1, 2, -1 }, new[] { reader.readDG1(), reader.readDG2(), reader.readDG3(), reader.readDG4(), reader.readDG6(),
				reader.readDG11(), reader.readDG12(), reader.readDG13(), reader.readDG14(), reader.readDG15() });
			Assert.True(reader.readEF_SOd());
		}

		[Fact]
		public void TextGettersGiveTheCardsFields()
		{
			// Reflection counts the public parameterless string getters, so adding or removing one
			// such getter breaks the 25 below.
			MethodInfo[] getters = typeof(SeldeLor.SeldeLor).GetMethods()
				.Where(m => m.Name.StartsWith("get") && m.ReturnType == typeof(string) && m.GetParameters().Length == 0).ToArray();
			Assert.Equal(25, getters.Length);
			Write("Surname", "ERIKSSON");
			// The Surname file exists, but before Open the getter gives an empty string.
			Assert.Equal("", reader.getSurname());
			Open();
			foreach (MethodInfo getter in getters.Where(g => g.Name != "getProfession"))
				Write(getter.Name.Substring(3), getter.Name.Substring(3) + " Zoë \U0001F600\n");
			foreach (MethodInfo getter in getters.Where(g => g.Name != "getProfession"))
				Assert.Equal(getter.Name.Substring(3) + " Zoë \U0001F600", getter.Invoke(reader, null));
			// No Profession file is written, so this getter gives an empty string.
			Assert.Equal("", reader.getProfession());

			string longName = new string('N', 3000);
			Write("Name", longName);
			// A 3000-character value comes back whole.
			Assert.Equal(longName, reader.getName());
		}

		[Fact]
		public void ByteGettersAndSetters()
		{
			File.WriteAllBytes(Path.Combine(card, "Photo"), new byte[] { 0, 0, 0, 12, 1, 2 });
			File.WriteAllBytes(Path.Combine(card, "SelectAntenna"), new byte[] { 2, 1 });
			File.WriteAllBytes(Path.Combine(card, "DG3"), new byte[] { 0x63, 0 });
			Open();
			// DG1 is empty until readDG1 has run, even though its file exists.
			Assert.Empty(reader.getDG1());
			reader.readDG1();
			reader.readDG2();
			reader.readDG3();
			reader.readDG11();
			Assert.Equal("content of DG1", Encoding.ASCII.GetString(reader.getDG1()));
			Assert.Equal("content of DG2", Encoding.ASCII.GetString(reader.getDG2()));
			Assert.Equal(new byte[] { 0x63, 0 }, reader.getDG3());
			Assert.Equal("content of DG11", Encoding.ASCII.GetString(reader.getDG11()));
			// There are no DG12 or DG13 files, so these getters return empty arrays.
			Assert.Empty(reader.getDG12());
			Assert.Empty(reader.getDG13());
			Assert.Equal(new byte[] { 0, 0, 0, 12, 1, 2 }, reader.getPhoto());
			Assert.Equal(new byte[] { 2, 1 }, reader.getSelectAntenna());

			// The bytes are a BER-TLV with tag 0x61 and length 3, so 2 header bytes plus 3 value
			// bytes are kept and the two trailing 0xEE bytes are dropped.
			reader.setDG1(new byte[] { 0x61, 0x03, 0x5F, 0x1F, 0x00, 0xEE, 0xEE });
			Assert.Equal(new byte[] { 0x61, 0x03, 0x5F, 0x1F, 0x00 }, reader.getDG1());
			// The length is in long form: 0x81 says one length byte follows, and 0x80 is 128. The
			// header is 3 bytes, so 131 of the 133 bytes are kept.
			byte[] dg1 = new byte[] { 0x61, 0x81, 0x80 }.Concat(Enumerable.Repeat((byte)7, 130)).ToArray();
			reader.setDG1(dg1);
			Assert.Equal(131, reader.getDG1().Length);
			reader.setDG2(new byte[] { 0x75, 1, 9 });
			Assert.Equal(new byte[] { 0x75, 1, 9 }, reader.getDG2());
		}

		[Fact]
		public void GetCategoriesParsesEachLine()
		{
			// The fields are each ended by ';', six per category. The ";;" gives the second
			// category an empty Code field.
			byte[] lines = new byte[] { (byte)'B', (byte)';', 0x20, 0x10, 0x01, 0x15, (byte)';', 0x20, 0x30, 0x01, 0x14, (byte)';', 0x01, 0x02, (byte)';', (byte)'=', (byte)';', 0x35, (byte)';',
				(byte)'A', (byte)'M', (byte)';', 0x12, 0x06, (byte)';', 0x20, 0x32, 0x06, 0x01, (byte)';', (byte)';', (byte)'<', (byte)';', 0x12, 0x00, (byte)';' };
			File.WriteAllBytes(Path.Combine(card, "Categories"), lines);
			Open();
			SeldeLor.VehiculeCategorie[] categories = reader.getCategories();
			Assert.Equal(2, categories.Length);
			Assert.Equal(new[] { "B", "2010/01/15", "2030/01/14", "0102", "=", "35" }, Fields(categories[0]));
			Assert.Equal(new[] { "AM", "1206", "2032/06/01", "", "<", "1200" }, Fields(categories[1]));
		}

		static string[] Fields(SeldeLor.VehiculeCategorie c)
		{
			return new[] { c.Categorie, c.ValidFrom, c.ValidTo, c.Code, c.Sign, c.Value };
		}

		[Fact]
		public void BiometricTemplatesComeWithHeaderAndData()
		{
			// Each template is a name.header and name.data pair. The finger getter returns Finger1
			// and Finger2 in order, and with no facial files getFacialTemplates is empty.
			foreach (string name in new[] { "Finger1", "Finger2", "Iris1" })
			{
				Write(name + ".header", name + "-header");
				File.WriteAllBytes(Path.Combine(card, name + ".data"), Encoding.ASCII.GetBytes(name + "-data-bytes"));
			}
			Open();
			SeldeLor.BiometricTemplate[] fingers = reader.getFingersBiometricsTemplates();
			Assert.Equal(new[] { "Finger1-header", "Finger2-header" }, fingers.Select(t => Encoding.ASCII.GetString(t.getHeader())));
			Assert.Equal("Finger2-data-bytes", Encoding.ASCII.GetString(fingers[1].getData()));
			Assert.Equal("Iris1-data-bytes", Encoding.ASCII.GetString(reader.getIrisBiometricsTemplates().Single().getData()));
			Assert.Empty(reader.getFacialTemplates());
		}

		[Fact]
		public void AuthenticationsFollowTheChipsFiles()
		{
			string csca = Path.Combine(card, "csca.cer"), dsca = Path.Combine(card, "dsca.cer"), missing = Path.Combine(card, "none");
			File.WriteAllText(csca, "c");
			File.WriteAllText(dsca, "d");
			Open();
			// Before EF_SOd has been read, passive authentication returns non-zero, and after it
			// returns 0.
			Assert.NotEqual(0, reader.passiveAuthentication());
			Assert.True(reader.readEF_SOd());
			Assert.Equal(0, reader.passiveAuthentication());
			Assert.Equal(0, reader.passiveAuthentication(csca, dsca));
			// A certificate path that doesn't exist makes passive authentication return non-zero.
			Assert.NotEqual(0, reader.passiveAuthentication(csca, missing));
			Assert.False(reader.activeAuthentication());
			Assert.True(reader.chipAuthentication());
			Assert.True(reader.terminalAuthentication(csca, dsca, csca));
			Assert.False(reader.terminalAuthentication(csca, dsca, missing));
			// DG15 is written after Open and active authentication then succeeds, so the file is
			// looked for when the call is made.
			File.WriteAllText(Path.Combine(card, "DG15"), "aa");
			Assert.True(reader.activeAuthentication());
		}

		[Fact]
		public void ChecksumAndCountryName()
		{
			// The asserts show a string ending in its correct check digit is accepted, and the
			// same string with its last digit changed is rejected.
			Assert.True(SeldeLor.SeldeLor.calculateChecksum("L898902C36"));
			Assert.True(SeldeLor.SeldeLor.calculateChecksum("<<<<<<0"));
			Assert.False(SeldeLor.SeldeLor.calculateChecksum("L898902C35"));
			Assert.Equal("Netherlands", reader.getCountryName("NLD"));
			Assert.Equal("Côte d'Ivoire", reader.getCountryName("CIV"));
			// A code with no country name gives an empty string.
			Assert.Equal("", reader.getCountryName("UTO"));
		}
	}
}
