using System;

namespace SeldeLor
{
	/// <summary>
	/// A biometric template read from the chip: its header and its data.
	/// </summary>
	public class BiometricTemplate
	{
		private byte[] m_header;
		private byte[] m_data;

		public BiometricTemplate(byte[] header, byte[] data)
		{
			m_header = header;
			m_data = data;
		}

		public byte[] getHeader()
		{
			return m_header;
		}

		public byte[] getData()
		{
			return m_data;
		}
	}
}
