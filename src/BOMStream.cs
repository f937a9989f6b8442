/*
 * Detects a text encoding from the byte order mark at the start of a file, or else falls back to
 * the system default or a default the caller gives. Each overload funnels into the stream
 * overload, which reads the leading bytes and then restores the stream position.
 */
using System;
using System.Text;
using System.IO;
namespace lorbelio
{
	class BOMStream
	{
        public BOMStream()
		{
		}

		public static Encoding GetEncoding(string fileName)
		{
			return GetEncoding(fileName,Encoding.Default);
		}
        
		public static Encoding GetEncoding(System.IO.FileStream stream)
		{
			return GetEncoding(stream,Encoding.Default);
		}

		/// <summary>
		/// Opens the file for reading, for the probe only; an exception from the probe leaves the
		/// stream unclosed.
		/// </summary>
		public static Encoding GetEncoding(string fileName,Encoding defaultEncoding)
		{
			System.IO.FileStream stream = new System.IO.FileStream(fileName,System.IO.FileMode.Open,System.IO.FileAccess.Read);
			Encoding encoding = GetEncoding(stream,defaultEncoding);
			stream.Close();
			return encoding;
		}
        
		public static Encoding GetEncoding(System.IO.FileStream stream, Encoding defaultEncoding)
		{
			Encoding FoundEncoding = defaultEncoding;
			// A null stream, or one shorter than two bytes, returns the default with no read or
			// seek.
			if (stream != null && stream.Length >= 2)
			{
				byte b1=0,b2=0,b3=0,b4=0;
				// Saved so the probe leaves the caller's read position unchanged.
				long InitialPosition = stream.Position;

				stream.Seek(0,System.IO.SeekOrigin.Begin);
				b1 = Convert.ToByte(stream.ReadByte());
				
				b2 = Convert.ToByte(stream.ReadByte());

				// Bytes past the end stay zero, so a two-byte file holding FF FE still passes the
				// little-endian check below.
				if (stream.Length >= 3)
				{
					b3 = Convert.ToByte(stream.ReadByte());
				}
				if (stream.Length >= 4)
				{
					b4 = Convert.ToByte(stream.ReadByte());
				}

				// FE FF gives big-endian UTF-16; FF FE gives little-endian unless the third byte
				// is FF; EF BB BF gives UTF-8.
				if (b1 == 0xfe && b2 == 0xff)
				{
					FoundEncoding = Encoding.BigEndianUnicode;
				}
				if (b1 == 0xff && b2 == 0xfe && b3 != 0xff)
				{
					FoundEncoding = Encoding.Unicode;
				}
				if (b1 == 0xef && b2 == 0xbb && b3 == 0xbf)
				{
					FoundEncoding = Encoding.UTF8;
				}
                		// Sets it back to where it was before.
				stream.Seek(InitialPosition,System.IO.SeekOrigin.Begin);
			}
			return FoundEncoding;
		}
	}
}
