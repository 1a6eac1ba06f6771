using System;

namespace SeldeLor
{
	/// <summary>
	/// One vehicle category of a driving licence, as getCategories parses it.
	/// </summary>
	public class VehiculeCategorie
	{
		public string Categorie;
		public string ValidFrom;
		public string ValidTo;
		public string Code;
		public string Sign;
		public string Value;
	}
}
