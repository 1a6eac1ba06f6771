/*
 * Fixed size limits shared by the interop layer for codeline, data, AAMVA and optional-data
 * fields.
 */
namespace TORRADOR.Readers.QA.Interop
{
	/// <summary>
	/// MAX_CODELINE_LENGTH is the element count Marshaller reads for codeline int and char array
	/// data, whatever length the native side reports.
	/// </summary>
	internal sealed class Constants
	{
        //Codeline constants
        public const int MAX_CODELINE_LENGTH = 200;
        public const int MAX_CODELINE_FIELD_LENGTH = 40;

        //Data constants
        public const int MAX_DATA_FIELD_LENGTH = 1024;

        //Driver license data constants
        public const int AAMVA_FILE_TYPE_LENGTH = 6;
        public const int AAMVA_IIN_LENGTH = 7;
        public const int AAMVA_MAX_BUFFER_LENGTH = 3000;
        public const int AAMVA_DATA_ID_LENGTH = 4;
        public const int AAMVA_SEX_FIELD_LENGTH = 8;

        //Protocols
        public const int MAX_CHECKDIGITDATA_COUNT = 5;

        //Optional data constants
        public const int MAX_OPTIONAL_DATA_LENGTH = 16;
    }
}
