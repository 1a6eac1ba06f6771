using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.CompilerServices;

namespace SeldeLor
{
	public class SeldeLor 
	{
		// Fields
		private uint m_hContext;
		private int m_nLastError;

		#region DaldaDor library import

		[DllImport("DaldaDor.dll", EntryPoint = "init")]
		internal static extern void init();

		[DllImport("WinScard.dll", EntryPoint = "SCardEstablishContext")]
		internal static extern int _SCardEstablishContext(uint dwScope, IntPtr nNotUsed1,
			IntPtr nNotUsed2, IntPtr phContext);
		[DllImport("WinScard.dll", EntryPoint = "SCardListReaders")]
		internal static extern int _SCardListReaders (uint hContext, IntPtr nNotUsed1,
			IntPtr mszReaders, ref uint pcchReaders);

		[DllImport("DaldaDor.dll", EntryPoint = "connect")]
        internal static extern int _connect(string reader_name);
        [DllImport("DaldaDor.dll", EntryPoint = "establishBAC")]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool _establishBAC(string mrz_infos);
        [DllImport("DaldaDor.dll", EntryPoint = "disconnect")]
        internal static extern void _disconnect();
		[DllImport("DaldaDor.dll", EntryPoint = "readDG1")]
		internal static extern int _readDg1();
		[DllImport("DaldaDor.dll", EntryPoint = "readDG2")]
		internal static extern int _readDg2();
		[DllImport("DaldaDor.dll", EntryPoint = "readDG3")]
		internal static extern int _readDg3();
		[DllImport("DaldaDor.dll", EntryPoint = "readDG4")]
		internal static extern int _readDg4();
		[DllImport("DaldaDor.dll", EntryPoint = "readDG6")]
		internal static extern int _readDg6();
		[DllImport("DaldaDor.dll", EntryPoint = "readDG11")]
		internal static extern int _readDg11();
		[DllImport("DaldaDor.dll", EntryPoint = "readDG12")]
		internal static extern int _readDg12();
		[DllImport("DaldaDor.dll", EntryPoint = "readDG13")]
		internal static extern int _readDg13();
		[DllImport("DaldaDor.dll", EntryPoint = "readDG14")]
		internal static extern int _readDg14();
		[DllImport("DaldaDor.dll", EntryPoint = "readDG15")]
		internal static extern int _readDg15();
		[DllImport("DaldaDor.dll", EntryPoint = "readEF_SOd")]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool _readEF_SOd();
		[DllImport("DaldaDor.dll", EntryPoint = "getName", CharSet=CharSet.Unicode)]
		internal static extern void _getName(StringBuilder name, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getSurname", CharSet=CharSet.Unicode)]
		internal static extern void _getSurname(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getDocumentType", CharSet=CharSet.Unicode)]
		internal static extern void _getDocumentType(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getIssuingState", CharSet=CharSet.Unicode)]
		internal static extern void _getIssuingState(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getDocNum", CharSet=CharSet.Unicode)]
		internal static extern void _getDocNum(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getNationality", CharSet=CharSet.Unicode)]
		internal static extern void _getNationality(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getBirthDate", CharSet=CharSet.Unicode)]
		internal static extern void _getBirthDate(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getSex", CharSet=CharSet.Unicode)]
		internal static extern void _getSex(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getValidityDate", CharSet=CharSet.Unicode)]
		internal static extern void _getValidityDate(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getOptionalData", CharSet=CharSet.Unicode)]
		internal static extern void _getOptionalData(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getPersonalNumber", CharSet=CharSet.Unicode)]
		internal static extern void _getPersonalNumber(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getFullBirthDate", CharSet=CharSet.Unicode)]
		internal static extern void _getFullBirthDate(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getBirthPlace", CharSet=CharSet.Unicode)]
		internal static extern void _getBirthPlace(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getResidence", CharSet=CharSet.Unicode)]
		internal static extern void _getResidence(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getPhoneNumber", CharSet=CharSet.Unicode)]
		internal static extern void _getPhoneNumber(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getProfession", CharSet=CharSet.Unicode)]
		internal static extern void _getProfession(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getDeliveryDate", CharSet=CharSet.Unicode)]
		internal static extern void _getDeliveryDate(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getIssuingAuthority", CharSet=CharSet.Unicode)]
		internal static extern void _getIssuingAuthority(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getOptionalDetails", CharSet=CharSet.Unicode)]
		internal static extern void _getOptionalDetails(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getFamilyName", CharSet=CharSet.Unicode)]
		internal static extern void _getFamilyName(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getGivenNames", CharSet=CharSet.Unicode)]
		internal static extern void _getGivenNames(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getIssuingDate", CharSet=CharSet.Unicode)]
		internal static extern void _getIssuingDate(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getExpiryDate", CharSet=CharSet.Unicode)]
		internal static extern void _getExpiryDate(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getIssuingCountry", CharSet=CharSet.Unicode)]
		internal static extern void _getIssuingCountry(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getLicenceNumber", CharSet=CharSet.Unicode)]
		internal static extern void _getLicenceNumber(StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getPhoto")]
		internal static extern void _getPhoto([Out, In] byte[] photo, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getCategories")]
		internal static extern void _getCategories([Out, In] byte[] photo, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getDG1")]
		internal static extern void _getDG1([Out, In] byte[] data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getDG2")]
		internal static extern void _getDG2([Out, In] byte[] data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getDG3")]
		internal static extern void _getDG3([Out, In] byte[] data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getDG11")]
		internal static extern void _getDG11([Out, In] byte[] data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getDG12")]
		internal static extern void _getDG12([Out, In] byte[] data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getDG13")]
		internal static extern void _getDG13([Out, In] byte[] data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "passiveAuthenticationNoChain")]
		internal static extern int _passiveAuthentication();
		[DllImport("DaldaDor.dll", EntryPoint = "passiveAuthentication")]
		internal static extern int _passiveAuthentication(string cscaFileName, string dscaFileName);
		[DllImport("DaldaDor.dll", EntryPoint = "activeAuthentication")]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool _activeAuthentication();
		[DllImport("DaldaDor.dll", EntryPoint = "chipAuthentication")]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool _chipAuthentication();
		[DllImport("DaldaDor.dll", EntryPoint = "terminalAuthentication")]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool _terminalAuthentication(string dvFileName, string isFileName, string ispkFileName);
		[DllImport("DaldaDor.dll", EntryPoint = "getEFSOd")]
		internal static extern void _getEFSOd([Out, In] byte[] data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "calculateChecksum")]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool _calculateChecksum(string data);
		[DllImport("DaldaDor.dll", EntryPoint = "getCountryNameL", CharSet=CharSet.Unicode)]
		internal static extern void _getCountryName(byte[] code, StringBuilder data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getFingersBiometricsTemplates")]
		internal static extern void _getFingersBiometricsTemplates([Out, In] IntPtr[] templates, [In, Out]ref uint nb_templates);
		[DllImport("DaldaDor.dll", EntryPoint = "getIrisBiometricsTemplates")]
		internal static extern void _getIrisBiometricsTemplates([Out, In] IntPtr[] templates, [In, Out]ref uint nb_templates);
		[DllImport("DaldaDor.dll", EntryPoint = "getFacialTemplates")]
		internal static extern void _getFacialTemplates([Out, In] IntPtr[] templates, [In, Out]ref uint nb_templates);
		[DllImport("DaldaDor.dll", EntryPoint = "?getHeader@biometricTemplate@@QAEXPAEPAK@Z", CallingConvention=CallingConvention.ThisCall)]
		internal static extern void _getHeader(IntPtr thisPtr, [Out, In] byte[] header, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "?getData@biometricTemplate@@QAEXPAEPAK@Z", CallingConvention=CallingConvention.ThisCall)]
		internal static extern void _getData(IntPtr thisPtr, [Out, In] byte[] data, [In, Out]ref uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "setDG1")]
		internal static extern void _setDG1([In] byte[] data);
		[DllImport("DaldaDor.dll", EntryPoint = "setDG2")]
		internal static extern void _setDG2([In] byte[] data, [In] uint length);
		[DllImport("DaldaDor.dll", EntryPoint = "getSelectAntenna")]
		internal static extern void _getSelectAntenna([Out, In] byte[] data, [In, Out]ref uint length);

		#endregion

		/*
		 * Constructor of the Main class:
		 * Builds a DaldaDor context
		 */
		public SeldeLor()
		{
			try
			{
				init();
			}
			catch (SEHException ex)
			{
				WriteToLog("Error initializing DaldaDor.net: " + ex.Message);
			}
		}

		/**
		 * The available scopes
		 */ 
		private enum SCOPE
		{
			User = 0,
			Terminal,
			System
		}

		/**
		 * Connects the API to a reader.
		 * @param reader_name the name of the reader
		 * @return the status code returned by the library
		 */
		public int connect(string reader_name)
		{
            try 
            {
                if (reader_name != null)
                {
                    return _connect(reader_name);
                }
                else
                    throw new Exception("Can't connect to the reader: Please connect an Garsavo reader");
            }
            catch (Exception ex) 
            {
                throw ex;
            }
			
		}

		private void WriteToLog(string msg)
		{
			string path_log = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\daldaDor\\Log.txt";
			Directory.CreateDirectory(Path.GetDirectoryName(path_log));
			StreamWriter log = new StreamWriter(path_log,true);
			string log_msg = DateTime.Now.ToString() + "\t" + msg;
			log.WriteLine(log_msg);
			log.Flush();
			log.Close();
		}

		/**
		 * Establishes a BAC secure channel with the document
		 * @param mrz_infos the MRZ information used to derive the BAC keys
		 * @return true on success, false on failure
		 */
		public bool establishBAC(string mrz_infos)
		{
			try 
			{
				return _establishBAC(mrz_infos);
			}
			catch (Exception ex) 
			{
                WriteToLog("Error establishing BAC: " + ex.Message);
                return false;
			}
		}

		/**
        * Disconnects the API from a document and reinitiate the BAC state
        */
		public void disconnect()
		{
			_disconnect();
		}

		// Method
		private void EstablishContext(SCOPE dwScope)
		{
			// dummy pointer, required for platform invocation, but not used
			IntPtr ipDummy = IntPtr.Zero;
			IntPtr ipMyContext = IntPtr.Zero;
			try
			{
				// Establish context - no scope, no pointers, get handle back
				ipMyContext = Marshal.AllocHGlobal(Marshal.SizeOf(m_hContext));
				m_nLastError = _SCardEstablishContext((uint) dwScope, ipDummy, ipDummy, ipMyContext);
				if (m_nLastError != 0)
				{
					string errorMsg = "SCardEstablishContext error: " + m_nLastError;
					throw new SCardException(errorMsg, m_nLastError);
				}
				m_hContext = (uint)Marshal.ReadInt32(ipMyContext);
			}
			catch
			{
				throw;
			}
			finally
			{
				Marshal.FreeHGlobal(ipMyContext);
			}
		}

		/**
		 * List the readers
		 * @return the list of the names of the readers
		 */
		public string[] ListReaders()
		{
			// Establish context
			string[] readers = null;
			string readerNames;
			uint cch = 0;
			// One context serves every listing.
			if (m_hContext == 0)
				EstablishContext(SCOPE.System);

			// First get buffer length
			IntPtr ipMyReaders = IntPtr.Zero;
			m_nLastError = _SCardListReaders(m_hContext, IntPtr.Zero, ipMyReaders, ref cch);
			if (m_nLastError != 0)
			{
				string errorMsg = "SCardListReaders error: ";
				throw new SCardException(errorMsg, m_nLastError);
			}

			try
			{
				// Get readers into allocated buffer now
				ipMyReaders = Marshal.AllocHGlobal((int)cch * 2);
				m_nLastError = _SCardListReaders(m_hContext, IntPtr.Zero, ipMyReaders, ref cch);
				if (m_nLastError == 0)
				{
					// Break out readernames which are returned as a single ANSI string
					readerNames = Marshal.PtrToStringAnsi(ipMyReaders, (int)cch -2);
					readers = readerNames.Split(Convert.ToChar(0));
					Array.Sort(readers);
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				Marshal.FreeHGlobal(ipMyReaders);
			}
			return readers;
		}

		/**
		 * Reads the DG1 file of the document, and retrieves the parsed information
		 * @return 0 if hash verified, 1 if hash incorrect, 2 if hash not verified, -1 if DG wasn't read successfully
		 */
		public int readDG1()
		{
			try 
			{
				return _readDg1();	
			}
			catch (Exception ex)
			{
				WriteToLog("Error reading DG1: " + ex.Message);
                return (int)DG_RETURN_CODES.DG_READ_ERROR;
			}		
		}

		/**
		 * Reads the DG2 file of the document, and retrieves the parsed information
		 * @return 0 if hash verified, 1 if hash incorrect, 2 if hash not verified, -1 if DG wasn't read successfully
		 */
		public int readDG2()
		{
			try 
			{
				return _readDg2();	
			}
			catch (Exception ex)
			{
				WriteToLog("Error reading DG2: " + ex.Message);
                return (int)DG_RETURN_CODES.DG_READ_ERROR;
			}		
		}

		/**
		 * Reads the DG3 file of the document, and retrieves the parsed information
		 * @return 0 if hash verified, 1 if hash incorrect, 2 if hash not verified, -1 if DG wasn't read successfully
		 */
		public int readDG3()
		{
			try 
			{
				return _readDg3();	
			}
			catch (Exception ex)
			{
				WriteToLog("Error reading DG3: " + ex.Message);
                return (int)DG_RETURN_CODES.DG_READ_ERROR;
			}		
		}

		/**
		 * Reads the DG4 file of the document, and retrieves the parsed information
		 * @return 0 if hash verified, 1 if hash incorrect, 2 if hash not verified, -1 if DG wasn't read successfully
		 */
		public int readDG4()
		{
			try 
			{
				return _readDg4();	
			}
			catch (Exception ex)
			{
				WriteToLog("Error reading DG4: " + ex.Message);
                return (int)DG_RETURN_CODES.DG_READ_ERROR;
			}		
		}
		/**
		 * Reads the DG6 file of the document, and retrieves the parsed information
		 * @return 0 if hash verified, 1 if hash incorrect, 2 if hash not verified, -1 if DG wasn't read successfully
		 */
		public int readDG6()
		{
			try 
			{
				return _readDg6();	
			}
			catch (Exception ex)
			{
				WriteToLog("Error reading DG6: " + ex.Message);
                return (int)DG_RETURN_CODES.DG_READ_ERROR;
			}		
		}

		/**
		 * Reads the DG11 file of the document, and retrieves the parsed information
		 * @return 0 if hash verified, 1 if hash incorrect, 2 if hash not verified, -1 if DG wasn't read successfully
		 */
		public int readDG11()
		{
			try 
			{
				return _readDg11();	
			}
			catch (Exception ex)
			{
				WriteToLog("Error reading DG11: " + ex.Message);
                return (int)DG_RETURN_CODES.DG_READ_ERROR;
			}		
		}

		/**
		 * Reads the DG12 file of the document, and retrieves the parsed information
		 * @return 0 if hash verified, 1 if hash incorrect, 2 if hash not verified, -1 if DG wasn't read successfully
		 */
		public int readDG12()
		{
			try 
			{
				return _readDg12();	
			}
			catch (Exception ex)
			{
				WriteToLog("Error reading DG12: " + ex.Message);
                return (int)DG_RETURN_CODES.DG_READ_ERROR;
			}		
		}

		/**
		 * Reads the DG13 file of the document, and retrieves the parsed information
		 * @return 0 if hash verified, 1 if hash incorrect, 2 if hash not verified, -1 if DG wasn't read successfully
		 */
		public int readDG13()
		{
			try 
			{
				return _readDg13();	
			}
			catch (Exception ex)
			{
				WriteToLog("Error reading DG13: " + ex.Message);
                return (int)DG_RETURN_CODES.DG_READ_ERROR;
			}	
		}

		/**
		 * Reads the DG14 file of the document, and retrieves the parsed information
		 * @return 0 if hash verified, 1 if hash incorrect, 2 if hash not verified, -1 if DG wasn't read successfully
		 */
		public int readDG14()
		{
			try 
			{
				return _readDg14();	
			}
			catch (Exception ex)
			{
				WriteToLog("Error reading DG14: " + ex.Message);
                return (int)DG_RETURN_CODES.DG_READ_ERROR;
			}	
		}

		/**
		 * Reads the DG15 file of the document, and retrieves the parsed information
		 * @return 0 if hash verified, 1 if hash incorrect, 2 if hash not verified, -1 if DG wasn't read successfully
		 */
		public int readDG15()
		{
			try 
			{
				return _readDg15();	
			}
			catch (Exception ex)
			{
				WriteToLog("Error reading DG15: " + ex.Message);
                return (int)DG_RETURN_CODES.DG_READ_ERROR;
			}	
		}

		/**
		 * Reads the EF_SOd file of the document, checks the existence and the signature of the associated SOd
		 * @return true if no error occurs, false otherwise
		 */
		public bool readEF_SOd()
		{
			try 
			{
				return _readEF_SOd();	
			}
			catch (Exception ex)
			{
                WriteToLog("Error reading EF.SOD: " + ex.Message);
                return false;
			}
		}

		/**
		 * Gets the name of the holder of the document, in UTF-16 encoding.
		 * @return the name, or an empty string if the document is not readable or the operation fails.
		 */
		public string getName()
		{
			uint length = 0;
			_getName(null, ref length);
			StringBuilder name = new StringBuilder((int)length);
			_getName(name, ref length);
			return name.ToString();
		}

		/**
		 * Gets the surname of the document's holder, in UTF-16 encoding.
		 * @return the surname or an empty string if the surname is not readable or the operation fails.
		 */
		public string getSurname()
		{
			uint length = 0;
			_getSurname(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getSurname(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document type, in UTF-16 encoding.
		 * @return the document type or an empty string if the type is not readable or the operation fails.
		 */
		public string getDocumentType()
		{
			uint length = 0;
			_getDocumentType(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getDocumentType(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the issuing state of the document, in UTF-16 encoding.
		 * @return the issuing state or an empty string if the type is not readable or the operation fails.
		 */
		public string getIssuingState()
		{
			uint length = 0;
			_getIssuingState(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getIssuingState(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document's number, in UTF-16 encoding.
		 * @return the document's number or an empty string if the number is not readable or the operation fails.
		 */
		public string getDocNum()
		{
			uint length = 0;
			_getDocNum(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getDocNum(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the nationality of the document's holder, in UTF-16 encoding.
		 * @return the nationality or an empty string if the nationality is not readable or the operation fails.
		 */
		public string getNationality()
		{
			uint length = 0;
			_getNationality(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getNationality(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document's holder birth date, in UTF-16 encoding.
		 * @return the birth date or an empty string if the birth date is not readable or the operation fails. If the birthdate's day has been specified as "0" instead of the exact date, no birth date is the return of the method.
		 */
		public string getBirthDate()
		{
			uint length = 0;
			_getBirthDate(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getBirthDate(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document's holder gender, in UTF-16 encoding.
		 * @return the gender or an empty string if the gender is not readable or the operation fails.
		 */
		public string getSex()
		{
			uint length = 0;
			_getSex(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getSex(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document's correct usage expiry date, in UTF-16 encoding.
		 * @return the document's valid until date or an empty string if the date is not readable or the operation fails.
		 */
		public string getValidityDate()
		{
			uint length = 0;
			_getValidityDate(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getValidityDate(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document's holder personal number, in UTF-16 encoding.
		 * @return the personal number or an empty string if the personal number is not readable or the operation fails.
		 */
		public string getPersonalNumber()
		{
			uint length = 0;
			_getPersonalNumber(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getPersonalNumber(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document optional data, containing usually the personal number.
		 * @return the document's optional data or an empty string if the data are not readable or the operation fails.
		 */
		public string getOptionalData()
		{
			uint length = 0;
			_getOptionalData(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getOptionalData(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document's holder full birth date in UTF-16 encoding, with the following format : "DD/MM/YYYY"
		 * @return the full birth date or an empty string if the birth date is not readable or the operation fails.
		 */
		public string getFullBirthDate()
		{
			uint length = 0;
			_getFullBirthDate(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getFullBirthDate(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document's holder birth place in UTF-16 encoding.
		 * @return the birth place or an empty string if the birth place is not readable or the operation fails.
		 */
		public string getBirthPlace()
		{
			uint length = 0;
			_getBirthPlace(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getBirthPlace(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document's holder residence address in UTF-16 encoding.
		 * @return the residence address or an empty string if the address is not readable or the operation fails.
		 */
		public string getResidence()
		{
			uint length = 0;
			_getResidence(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getResidence(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document's holder phone number in UTF-16 encoding.
		 * @return the phone number or an empty string if the phone number is not readable or the operation fails.
		 */
		public string getPhoneNumber()
		{
			uint length = 0;
			_getPhoneNumber(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getPhoneNumber(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document's holder profession in UTF-16 encoding.
		 * @return the profession or an empty string if the profession is not readable or the operation fails.
		 */
		public string getProfession()
		{
			uint length = 0;
			_getProfession(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getProfession(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document's delivery date in UTF-16 encoding, with the following format : "DD/MM/YYYY"
		 * @return the delivery date or an empty string if the delivery is not readable or the operation fails.
		 */
		public string getDeliveryDate()
		{
			uint length = 0;
			_getDeliveryDate(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getDeliveryDate(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the document's issuing authority in UTF-16 encoding.
		 * @return the issuing authority or an empty string if the authority is not readable or the operation fails.
		 */
		public string getIssuingAuthority()
		{
			uint length = 0;
			_getIssuingAuthority(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getIssuingAuthority(data, ref length);
			return data.ToString();
		}

		/**
		* Gets the document's other details in UTF-16 encoding.
		* @return the other details or an empty string if the data are not readable or the operation fails.
		*/
		public string getOptionalDetails()
		{
			uint length = 0;
			_getOptionalDetails(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getOptionalDetails(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the family name of the holder (french residence permit) in UTF-16 encoding.
		 * @return the family name or an empty string if the family name is not readable or the operation fails.
		 */
		public string getFamilyName()
		{
			uint length = 0;
			_getFamilyName(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getFamilyName(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the given names of the holder (french residence permit) in UTF-16 encoding.
		 * @return the given names or an empty string if the given names are not readable or the operation fails.
		 */
		public string getGivenNames()
		{
			uint length = 0;
			_getGivenNames(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getGivenNames(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the families issuing date in UTF-16 encoding, with the following format : "DD/MM/YYYY"
		 * @return the family's issuing date or an empty string if the date is not readable or the operation fails.
		 */
		public string getIssuingDate()
		{
			uint length = 0;
			_getIssuingDate(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getIssuingDate(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the families expiry date in UTF-16 encoding, with the following format : "DD/MM/YYYY"
		 * @return the family's expiry date or an empty string if the date is not readable or the operation fails.
		 */
		public string getExpiryDate()
		{
			uint length = 0;
			_getExpiryDate(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getExpiryDate(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the families issuing country in UTF-16 encoding.
		 * @return the family's issuing country or an empty string if the country is not readable or the operation fails.
		 */
		public string getIssuingCountry()
		{
			uint length = 0;
			_getIssuingCountry(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getIssuingCountry(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the licence number in UTF-16 encoding.
		 * @return the licence number or an empty string if the number is not readable or the operation fails.
		 */
		public string getLicenceNumber()
		{
			uint length = 0;
			_getLicenceNumber(null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getLicenceNumber(data, ref length);
			return data.ToString();
		}

		/**
		 * Gets the photo from DG2/ DG6 in JPEG-2000 compression.
		 * @return the photo in bytes, or an array of 0-bytes if photo is not readable or the operation fails.
		 */
		public byte[] getPhoto()
		{
			uint length = 0;
			_getPhoto(null, ref length);
			byte[] photo = new byte[length];
			_getPhoto(photo, ref length);
			return photo;
		}

		public VehiculeCategorie [] getCategories()
		{
			uint length = 0;
			_getCategories(null, ref length);
			byte[] data = new byte[length];
			_getCategories(data, ref length);
			byte[] categories = Array.FindAll<byte>(data, new Predicate<byte> (byteEqualTo0x3B));
			int linesCount = categories.Length / 6;
			int offset = 0;
			VehiculeCategorie [] result = new VehiculeCategorie[linesCount];
			for (int i = 0; i < linesCount; i++)
			{
				result[i] = new VehiculeCategorie();
				string categorie = "";
				string validFrom = "";
				string validTo = "";
				string code = "";
				string sign = "";
				string value = "";
			
				while (data[i + offset] != ';')
				{
					byte[] cat = new byte[1];
					cat[0] = data[i + offset];													
					categorie += System.Text.Encoding.UTF8.GetString(cat);					
					offset++;
				}
				result[i].Categorie = categorie;
				offset++;

				while (data[i + offset] != ';')
				{
					validFrom += data[i + offset].ToString("X2");						
					offset++;
				}
				result[i].ValidFrom = validFrom.Length > 7 ? validFrom.Substring(0, 4) + '/' + validFrom.Substring(4, 2) + '/' + validFrom.Substring(6, 2) : validFrom;
				offset++;

				while (data[i + offset] != ';')
				{
					validTo += data[i + offset].ToString("X2");						
					offset++;
				}
				result[i].ValidTo = validTo.Length > 7 ? validTo.Substring(0, 4) + '/' + validTo.Substring(4, 2) + '/' + validTo.Substring(6, 2) : validTo;
				offset++;

				while (data[i + offset] != ';')
				{
					code += data[i + offset].ToString("X2");						
					offset++;
				}
				result[i].Code = code;
				offset++;

				while (data[i + offset] != ';')
				{										
					byte[] chv = new byte[1];
					chv[0] = data[i + offset];
					sign += System.Text.Encoding.UTF8.GetString(chv);					
					offset++;
				}
				result[i].Sign = sign;
				offset++;

				while (data[i + offset] != ';')
				{
					value += data[i + offset].ToString("X2");						
					offset++;
				}
				result[i].Value = value;				
			}

			
			return result;
		}

		private static bool byteEqualTo0x3B(byte b)
		{
			return b.Equals((byte)0x3B);
		}

		/**
		 * Gets the DG1 raw file of the document. Must be called after an read of the DG1.
		 * @return the raw file in bytes, or an array of 0-bytes if the file is not readable or the operation fails.
		 */
		public byte[] getDG1()
		{
			uint length = 0;
			_getDG1(null, ref length);
			byte[] DG1 = new byte[length];
			_getDG1(DG1, ref length);
			return DG1;
		}

		/**
		 * Gets the DG2 raw file of the document. Must be called after an read of the DG2.
		 * @return the raw file in bytes, or an array of 0-bytes if the file is not readable or the operation fails.
		 */
		public byte[] getDG2()
		{
			uint length = 0;
			_getDG2(null, ref length);
			byte[] DG2 = new byte[length];
			_getDG2(DG2, ref length);
			return DG2;
		}

		/**
		 * Gets the DG3 raw file of the document. Must be called after an read of the DG3.
		 * @return the raw file in bytes, or an array of 0-bytes if the file is not readable or the operation fails.
		 */
		public byte[] getDG3()
		{
			uint length = 0;
			_getDG3(null, ref length);
			byte[] DG3 = new byte[length];
			_getDG3(DG3, ref length);
			return DG3;
		}

		/**
		 * Gets the DG11 raw file of the document. Must be called after an read of the DG11.
		 * @return the raw file in bytes, or an array of 0-bytes if the file is not readable or the operation fails.
		 */
		public byte[] getDG11()
		{
			uint length = 0;
			_getDG11(null, ref length);
			byte[] DG11 = new byte[length];
			_getDG11(DG11, ref length);
			return DG11;
		}

		/**
		 * Gets the DG12 raw file of the document. Must be called after an read of the DG12.
		 * @return the raw file in bytes, or an array of 0-bytes if the file is not readable or the operation fails.
		 */
		public byte[] getDG12()
		{
			uint length = 0;
			_getDG12(null, ref length);
			byte[] DG12 = new byte[length];
			_getDG12(DG12, ref length);
			return DG12;
		}

		/**
		 * Gets the DG13 raw file of the document. Must be called after an read of the DG13.
		 * @return the raw file in bytes, or an array of 0-bytes if the file is not readable or the operation fails.
		 */
		public byte[] getDG13()
		{
			uint length = 0;
			_getDG13(null, ref length);
			byte[] DG13 = new byte[length];
			_getDG13(DG13, ref length);
			return DG13;
		}

		/**
		 * Sets the DG1 of the API.
		 * @param DG1 the DG1 in bytes
		 */
		public void setDG1(byte[] DG1)
		{
			_setDG1(DG1);
		}

		/**
		 * Sets the DG2 of the API.
		 * @param DG2 the DG2 in bytes
		 */
		public void setDG2(byte[] DG2)
		{
			_setDG2(DG2, (uint)DG2.Length);
		}

		public int passiveAuthentication()
		{
			return _passiveAuthentication();
		}

		public int passiveAuthentication(string cscaFileName, string dscaFileName)
		{
			return _passiveAuthentication(cscaFileName, dscaFileName);
		}

		public bool activeAuthentication()
		{
			return _activeAuthentication();
		}

		public bool chipAuthentication()
		{
			return _chipAuthentication();
		}

		public bool terminalAuthentication(string dvFileName, string isFileName, string ispkFileName)
		{
			return _terminalAuthentication(dvFileName, isFileName, ispkFileName);
		}

		public BiometricTemplate [] getFingersBiometricsTemplates()
		{
			uint number_templates = 0;
			_getFingersBiometricsTemplates(null, ref number_templates);
			IntPtr[] templates = new IntPtr[number_templates];
			BiometricTemplate [] btemplates = new BiometricTemplate[number_templates];
			_getFingersBiometricsTemplates(templates, ref number_templates);
			int count = (int)number_templates;
			for (int i = 0; i < count; i++)
			{				
				_getHeader(templates[i], null, ref number_templates);
				byte[] header = new byte[number_templates];
				_getHeader(templates[i], header, ref number_templates);
				_getData(templates[i], null, ref number_templates);
				byte[] data = new byte[number_templates];
				_getData(templates[i], data, ref number_templates);
				btemplates[i] = new BiometricTemplate(header, data);
			}			
			return btemplates;
		}

		public BiometricTemplate[] getIrisBiometricsTemplates()
		{
			uint number_templates = 0;
			_getIrisBiometricsTemplates(null, ref number_templates);
			IntPtr[] templates = new IntPtr[number_templates];
			BiometricTemplate[] btemplates = new BiometricTemplate[number_templates];
			_getIrisBiometricsTemplates(templates, ref number_templates);
			int count = (int)number_templates;
			for (int i = 0; i < count; i++)
			{
				_getHeader(templates[i], null, ref number_templates);
				byte[] header = new byte[number_templates];
				_getHeader(templates[i], header, ref number_templates);
				_getData(templates[i], null, ref number_templates);
				byte[] data = new byte[number_templates];
				_getData(templates[i], data, ref number_templates);
				btemplates[i] = new BiometricTemplate(header, data);
			}
			return btemplates;
		}

		public BiometricTemplate[] getFacialTemplates()
		{
			uint number_templates = 0;
			_getFacialTemplates(null, ref number_templates);
			IntPtr[] templates = new IntPtr[number_templates];
			BiometricTemplate[] btemplates = new BiometricTemplate[number_templates];
			_getFacialTemplates(templates, ref number_templates);
			int count = (int)number_templates;
			for (int i = 0; i < count; i++)
			{
				_getHeader(templates[i], null, ref number_templates);
				byte[] header = new byte[number_templates];
				_getHeader(templates[i], header, ref number_templates);
				_getData(templates[i], null, ref number_templates);
				byte[] data = new byte[number_templates];
				_getData(templates[i], data, ref number_templates);
				btemplates[i] = new BiometricTemplate(header, data);
			}
			return btemplates;
		}

		public static bool calculateChecksum(string data)
		{
			return _calculateChecksum(data);
		}

		public string getCountryName(string code)
		{
			uint length = 0;
			byte[] codeArray = Encoding.Convert(Encoding.Unicode, Encoding.ASCII, Encoding.Unicode.GetBytes(code));
			_getCountryName(codeArray, null, ref length);
			StringBuilder data = new StringBuilder((int)length);
			_getCountryName(codeArray, data, ref length);
			return data.ToString();
		}

		public enum APPLET_TYPES : int
		{
			ICAO,
			IDl
		}

		/**
	* Gets the SelectAntenna Raw File.
	* @return the antenna diversifier.
	*/
		public byte[] getSelectAntenna()
		{
			uint length = 0;
			_getSelectAntenna(null, ref length);
			byte[] SelectAntenna = new byte[length];
			_getSelectAntenna(SelectAntenna, ref length);
			return SelectAntenna;
		}

		public enum DG_RETURN_CODES : int
		{
			HASH_VERIFIED,
			HASH_INCORRECT,
			HASH_NOT_VERIFIED,
			DG_READ_ERROR = -1
		}
	}
}
