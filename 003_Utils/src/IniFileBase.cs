using System.Linq;
using System.Text;


namespace Utils
{
	public abstract class IniFileBase
	{
		#region (상수 : 엔트리 안의 구분자)

		protected const char esc_LF = '\uE00A';
		protected const char esc_CR = '\uE00D';
		protected const char esc_Quote = '\uE022';
		protected const char esc_Replace = '\ufffd';

		protected static string SourceStringToInternalRepresentation(string srcString)
		{
			// Null and empty input both give just a pair of quotes, so the two cannot be told
			// apart afterwards.
			if (srcString.IsNullOrEmpty()) return @"""""";


			// 내부 표현


			// 내용 자체에 multi-line(여러 줄)등이 있으므로 코드 중에는 일부 문자를 대체해야 합니다.
			// <'\n' : LF : 0x0A	:		"" 				-> <esc_LF>
			// <'\r' : CR : 0x0D>	:		\r				-> <esc_CR>
			// <'"'  : 0x22>		:		"				-> <esc_Quote>

			// <esc_LF> : Private Use : 0xE00A,
			// <esc_CR> : Private Use : 0xE00D,
			// <esc_Quote> : Private Use : 0xE022,

			// <esc_Replace> : Replacement Character (U+FFFD)
			// 원문에 있던 <esc_LF>,<esc_CR>,<esc_Quote>는 <esc_Replace>로 바꿈.




			var sb = new StringBuilder(srcString.Length + 2);
			sb.Append('\"');

			for (int i = 0; i < srcString.Length; i++)
			{
				char ch = srcString[i];

				// Each char maps to exactly one char, so the output is always the input length
				// plus two. Marker chars already in the input become U+FFFD, so they are never
				// mistaken for escapes.
				sb.Append(ch switch
				{
					'\n' => esc_LF,     // 0x0A
                    '\r' => esc_CR,		// 0x0D
					'\"' => esc_Quote,	// 0x22
					
					esc_LF or
					esc_CR or
					esc_Quote => esc_Replace,
					_ => ch,
				});
			}
			sb.Append('\"');     // 끝



			return sb.ToString();
		}


		#endregion
	}
}
