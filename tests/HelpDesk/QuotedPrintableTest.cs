/*
 * NUnit tests for three QuotedPrintable operations. DecodeUtf8ToUnicodeChar turns the hex bytes of
 * one UTF-8 sequence into one char, DecodeUtf8Line decodes =XX escapes inside a single line, and
 * Decode handles a whole quoted-printable body. Expected chars are given as Unicode code points.
 * Expected strings show that Decode drops a leading UTF-8 byte order mark, removes soft line
 * breaks and keeps hard CRLFs.
 */
using System;
using System.Text;
using NUnit.Framework;
using Net.Mime;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
	[TestFixture]
	public class QuotedPrintableTest
	{
		[Test]
		public void ConvertUtf8HexToUnicodeChar_Test1ByteUtf8Char()
		{
			// For a one-byte sequence the code point equals the byte: 0x61 is 97. The 0x3D case is
			// '=', the quoted-printable escape character itself.
			string utf8HexValue = "61";
			char converted = QuotedPrintable.DecodeUtf8ToUnicodeChar(utf8HexValue);
			Assert.AreEqual(97, converted, "Conversion of single byte UTF-8 char failed.");

			utf8HexValue = "20";
			converted = QuotedPrintable.DecodeUtf8ToUnicodeChar(utf8HexValue);
			Assert.AreEqual(32, converted, "Conversion of single byte UTF-8 char failed.");

			utf8HexValue = "0A";
			converted = QuotedPrintable.DecodeUtf8ToUnicodeChar(utf8HexValue);
			Assert.AreEqual(10, converted, "Conversion of single byte UTF-8 char failed.");

			utf8HexValue = "3D";
			converted = QuotedPrintable.DecodeUtf8ToUnicodeChar(utf8HexValue);
			Assert.AreEqual(61, converted, "Conversion of single byte UTF-8 char failed.");
		}

		[Test]
		public void ConvertUtf8HexToUnicodeChar_Test2ByteUtf8Char()
		{
			// Worked trace: C5 is 110 00101 and A1 is 10 100001. Joining the payload bits gives
			// 00101 100001 = 353.
			string utf8HexValue = "C5A1";
			char converted = QuotedPrintable.DecodeUtf8ToUnicodeChar(utf8HexValue);
			Assert.AreEqual(353, converted, "Conversion of 2 byte UTF-8 char failed.");

			// C4 gives 00100 and 90 gives 010000. Joined, that is 00100010000 = 272.
			utf8HexValue = "C490";
			converted = QuotedPrintable.DecodeUtf8ToUnicodeChar(utf8HexValue);
			Assert.AreEqual(272, converted, "Conversion of 2 byte UTF-8 char failed.");

			utf8HexValue = "C396"; //214
			converted = QuotedPrintable.DecodeUtf8ToUnicodeChar(utf8HexValue);
			Assert.AreEqual(214, converted, "Conversion of 2 byte UTF-8 char failed.");
		}

		[Test]
		public void ConvertUtf8HexToUnicodeChar_Test3ByteUtf8Char()
		{
			// Three bytes keep 4+6+6 payload bits: E2 gives 0010, 82 gives 000010, AC gives
			// 101100. Together that is 0x20AC = 8364.
			string utf8HexValue = "E282AC";
			char converted = QuotedPrintable.DecodeUtf8ToUnicodeChar(utf8HexValue);
			Assert.AreEqual(8364, converted, "Conversion of 3 byte UTF-8 char failed.");

			// E0 gives 0000, A4 gives 100100, 8B gives 001011. Together that is 0x090B = 2315.
			utf8HexValue = "E0A48B"; //2315
			converted = QuotedPrintable.DecodeUtf8ToUnicodeChar(utf8HexValue);
			Assert.AreEqual(2315, converted, "Conversion of 3 byte UTF-8 char failed.");

			utf8HexValue = "E299A3"; //9827
			converted = QuotedPrintable.DecodeUtf8ToUnicodeChar(utf8HexValue);
			Assert.AreEqual(9827, converted, "Conversion of 3 byte UTF-8 char failed.");
		}

		[Test]
		public void DecodeUtf8Line_ClassisEncodedLine()
		{
			// The decoder must gather consecutive =XX escapes into one multi-byte sequence: =C5=A1
			// gives one char, not two.
			string encodedLine = "this is classis string with some encoded chars, =C5=A1 is s as in city of Sibenik, Croatia. And =E2=82=AC is euro sign.";
			string decodedLine = QuotedPrintable.DecodeUtf8Line(encodedLine);
			string expected = "this is classis string with some encoded chars, š is s as in city of Sibenik, Croatia. And € is euro sign.";
			Assert.AreEqual(expected, decodedLine, "Decoding quoted-printable encoded UTF-8 text failed.");
		}

		[Test]
		public void DecodeUtf8Line_NoEncodedLine()
		{
			string encodedLine = "this line is not encoded at all, not at all.";
			string decodedLine = QuotedPrintable.DecodeUtf8Line(encodedLine);
			string expected = encodedLine;
			Assert.AreEqual(expected, decodedLine, "Decoding quoted-printable encoded UTF-8 text failed.");
		}

		[Test]
		public void DecodeUtf8Line_BoundaryEncoded()
		{
			// The escapes sit at index 0 and at the very end of the line, which checks the first
			// and last positions of the scan.
			string encodedLine = "=C5=A1 this line has encoded marks at boundaries, line start and line end... =E2=82=AC";
			string decodedLine = QuotedPrintable.DecodeUtf8Line(encodedLine);
			string expected = "š this line has encoded marks at boundaries, line start and line end... €";
			Assert.AreEqual(expected, decodedLine, "Decoding quoted-printable encoded UTF-8 text failed.");
		}

		[Test]
		public void DecodeUtf8Line_WholeLineEncodedVales()
		{
			// Sequences of different lengths follow one another with no plain text between them.
			// The decoder can tell where each char ends only from its lead byte.
			string encodedLine = "=C5=A1=E2=82=AC=C4=90=E0=A4=8B";
			string decodedLine = QuotedPrintable.DecodeUtf8Line(encodedLine);
			string expected = "š€Đऋ";
			Assert.AreEqual(expected, decodedLine, "Decoding quoted-printable encoded UTF-8 text failed.");
		}

		[Test]
		[Ignore("no readable chars that can be copied as valid char const")]
		public void ConvertUtf8HexToUnicodeChar_Test4ByteUtf8Char()
		{
		}

		[Test]
		public void QuotedPrintable_Decode_Utf1ByteChar()
		{
			// The leading =EF=BB=BF, the UTF-8 byte order mark, is missing from the expected "a",
			// so Decode must remove it.
			string encoded = "=EF=BB=BF=61";
			string decoded = QuotedPrintable.Decode(encoded);
			MimeReader.GetBytes(decoded);
			string expected = "a";
			Assert.AreEqual(expected, decoded, "Decode from quoted-printable failed, expected string does not match.");
		}

		[Test]
		public void QuotedPrintable_Decode_Utf2ByteChar()
		{
			string encoded = "=EF=BB=BF=C5=A1";
			string decoded = QuotedPrintable.Decode(encoded);
			MimeReader.GetBytes(decoded);
			string expected = "š";
			Assert.AreEqual(expected, decoded, "Decode from quoted-printable failed, expected string does not match.");
		}

		[Test]
		public void QuotedPrintable_Decode_Utf3ByteChar()
		{
			string encoded = "=EF=BB=BF=E2=82=AC";
			string decoded = QuotedPrintable.Decode(encoded);
			MimeReader.GetBytes(decoded);
			string expected = "€";
			Assert.AreEqual(expected, decoded, "Decode from quoted-printable failed, expected string does not match.");
		}

		[Test]
		public void QuotedPrintable_Decode_RawEmailOutlook2003()
		{
			// In the expected text, =3D turns into '=' and =20 into a space. An '=' at the end of
			// a line is a soft break and is removed together with its CRLF, so "SPAN =\r\nclass"
			// becomes "SPAN class", while plain CRLFs stay.
			string encoded = "=EF=BB=BF<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">\r\n<HTML><HEAD>\r\n<META http-equiv=3DContent-Type content=3D\"text/html; charset=3Dutf-8\">\r\n<META content=3D\"MSHTML 6.00.2900.5764\" name=3DGENERATOR></HEAD>\r\n<BODY>\r\n<DIV><FONT face=3DArial size=3D2><SPAN =\r\nclass=3D484300316-26052009>unicode je nepodrzan=20\r\nu outlooku 2003.. nema na odabir.. evo hr slova i =\r\nnesto</SPAN></FONT></DIV>\r\n<DIV><FONT face=3DArial size=3D2><SPAN=20\r\nclass=3D484300316-26052009></SPAN></FONT>&nbsp;</DIV>\r\n<DIV><FONT face=3DArial size=3D2><SPAN=20\r\nclass=3D484300316-26052009>=C5=A1=C4=91=C4=8D=C4=87=C5=BE=C5=A0=C4=90=C4=8C=\r\n=C5=BD=C4=86</SPAN></FONT></DIV>\r\n<DIV><FONT face=3DArial size=3D2><SPAN=20\r\nclass=3D484300316-26052009></SPAN></FONT>&nbsp;</DIV>\r\n<DIV><FONT face=3DArial size=3D2><SPAN class=3D484300316-26052009>neki=20\r\ndrugi:</SPAN></FONT></DIV>\r\n<DIV><FONT face=3DArial size=3D2><SPAN=20\r\nclass=3D484300316-26052009>=E2=82=AC</SPAN></FONT></DIV></BODY></HTML>";
			string expected = "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">\r\n<HTML><HEAD>\r\n<META http-equiv=Content-Type content=\"text/html; charset=utf-8\">\r\n<META content=\"MSHTML 6.00.2900.5764\" name=GENERATOR></HEAD>\r\n<BODY>\r\n<DIV><FONT face=Arial size=2><SPAN class=484300316-26052009>unicode je nepodrzan \r\nu outlooku 2003.. nema na odabir.. evo hr slova i nesto</SPAN></FONT></DIV>\r\n<DIV><FONT face=Arial size=2><SPAN \r\nclass=484300316-26052009></SPAN></FONT>&nbsp;</DIV>\r\n<DIV><FONT face=Arial size=2><SPAN \r\nclass=484300316-26052009>šđčćžŠĐČŽĆ</SPAN></FONT></DIV>\r\n<DIV><FONT face=Arial size=2><SPAN \r\nclass=484300316-26052009></SPAN></FONT>&nbsp;</DIV>\r\n<DIV><FONT face=Arial size=2><SPAN class=484300316-26052009>neki \r\ndrugi:</SPAN></FONT></DIV>\r\n<DIV><FONT face=Arial size=2><SPAN \r\nclass=484300316-26052009>€</SPAN></FONT></DIV></BODY></HTML>";
			string decoded = QuotedPrintable.Decode(encoded);
			Assert.AreEqual(expected, decoded, "Decode from quoted-printable failed, expected string does not match.");
		}
	}
}
