/*
 * Calls SeldeLor in one fixed order and prints each return value. It connects and runs
 * establishBAC first, then every readDG call and readEF_SOd, then the getters and the three
 * authentications, and finally disconnects. Print lists each biometric template by its header text
 * and data length.
 */
using System;
using System.Text;

namespace SeldeLor.Example
{
	/// <summary>
	/// Reads an e-passport through SeldeLor: lists the readers, connects to the first, opens the
	/// chip with the MRZ information given as the first argument and prints what it holds.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			// With no argument the MRZ text is empty and is still passed to establishBAC.
			string mrzInfos = args.Length > 0 ? args[0] : "";
			SeldeLor reader = new SeldeLor();
			string[] readers = reader.ListReaders();
			Console.WriteLine("Readers: " + string.Join(", ", readers));
			// readers[0] throws IndexOutOfRangeException when no reader is listed.
			Console.WriteLine("connect(" + readers[0] + "): " + reader.connect(readers[0]));
			Console.WriteLine("establishBAC(" + mrzInfos + "): " + reader.establishBAC(mrzInfos));

			// C# evaluates these calls left to right, so the data groups are read in the order
			// printed, DG1 first and EF.SOD last.
			Console.WriteLine("readDG1 " + reader.readDG1() + ", DG2 " + reader.readDG2() + ", DG3 " + reader.readDG3() + ", DG4 " + reader.readDG4() +
				", DG6 " + reader.readDG6() + ", DG11 " + reader.readDG11() + ", DG12 " + reader.readDG12() + ", DG13 " + reader.readDG13() +
				", DG14 " + reader.readDG14() + ", DG15 " + reader.readDG15() + ", EF.SOD " + reader.readEF_SOd());

			Console.WriteLine("Name: " + reader.getName() + " / Surname: " + reader.getSurname() + " / Type: " + reader.getDocumentType() +
				" / Issuing state: " + reader.getIssuingState() + " / Number: " + reader.getDocNum() + " / Nationality: " + reader.getNationality());
			Console.WriteLine("Birth date: " + reader.getBirthDate() + " (" + reader.getFullBirthDate() + ", " + reader.getBirthPlace() + ") / Sex: " + reader.getSex() +
				" / Valid until: " + reader.getValidityDate());
			// Each .Length throws if its getter returns null; BitConverter.ToString prints the
			// antenna bytes as dash-separated hex pairs, such as 01-A0.
			Console.WriteLine("Photo: " + reader.getPhoto().Length + " bytes / DG1: " + reader.getDG1().Length + " bytes / DG2: " + reader.getDG2().Length +
				" bytes / DG11: " + reader.getDG11().Length + " bytes / select antenna: " + BitConverter.ToString(reader.getSelectAntenna()));

			foreach (VehiculeCategorie c in reader.getCategories())
				Console.WriteLine("Category " + c.Categorie + ": " + c.ValidFrom + " - " + c.ValidTo + ", code " + c.Code + ", " + c.Sign + " " + c.Value);
			Print("Finger", reader.getFingersBiometricsTemplates());
			Print("Iris", reader.getIrisBiometricsTemplates());
			Print("Face", reader.getFacialTemplates());

			Console.WriteLine("passiveAuthentication: " + reader.passiveAuthentication() + " / activeAuthentication: " + reader.activeAuthentication() +
				" / chipAuthentication: " + reader.chipAuthentication());
			// The two inputs differ only in their last character, so the pair shows how
			// calculateChecksum treats that character.
			Console.WriteLine("calculateChecksum(7408122): " + SeldeLor.calculateChecksum("7408122") + " / calculateChecksum(7408121): " + SeldeLor.calculateChecksum("7408121"));
			Console.WriteLine("getCountryName(" + reader.getNationality() + "): " + reader.getCountryName(reader.getNationality()));
			reader.disconnect();
		}

		/// <summary>
		/// Header bytes above 127 print as '?' under ASCII decoding; an empty template array prints
		/// nothing.
		/// </summary>
		static void Print(string aKind, BiometricTemplate[] aTemplates)
		{
			foreach (BiometricTemplate t in aTemplates)
				Console.WriteLine(aKind + " template: header " + Encoding.ASCII.GetString(t.getHeader()) + ", " + t.getData().Length + " data bytes");
		}
	}
}
