/*
 * Integer ids for fourteen languages, numbered 0 to 13 with no gaps.
 */
namespace LocalisationConsts
{
	public static class Language
	{
		public const int English = 0;
		public const int French = 1;
		public const int Italian = 2;
		public const int German = 3;
		public const int Spanish = 4;
		public const int Chinese = 5;
		public const int Russian = 6;
		public const int SpanishLatinAmerica = 7;
		public const int Arabic = 8;
		public const int Dutch = 9;
		public const int Japanese = 10;
		public const int Korean = 11;
		public const int Polish = 12;
		public const int Portuguese = 13;
		/// <summary>
		/// Equals 14, one past Portuguese, so it also counts the languages.
		/// </summary>
		public const int NEXT_ID = 14;
	}
}
