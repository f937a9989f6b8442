/*
 * Opens and drives a Win32 serial port through kernel32 calls. Callers set PortNum, BaudRate,
 * ByteSize, Parity, StopBits and ReadTimeout, then call Open, which gets the handle, applies the
 * read timeout and line settings, and sets Opened. Read and Write then use the shared hComm handle
 * for blocking transfers, and throw if it is not open. Close releases the handle and resets hComm,
 * so a second Close does nothing.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;

namespace lorbelio
{
internal class Mycom
	{

		// Access Constants
		const uint GENERIC_READ =0x80000000;
		const uint GENERIC_WRITE= 0x40000000;
		const int OPEN_EXISTING =3;
		const int INVALID_HANDLE_VALUE= -1;
		
		//Open File--Serial Port
		[DllImport("kernel32.dll")] 
		static extern int CreateFile ( 
  			string lpFileName, 
			uint dwDesiredAccess,
			int dwShareMode,
			int lpSecurityAttributes,
			int dwCreationDisposition,
			int dwFlagsAndAttributes,
			int hTemplateFile
			);

		
		//Timeouts
		private struct COMMTIMEOUTS 
		{
			public int ReadIntervalTimeout;
			public int ReadTotalTimeoutMultiplier;
			public int ReadTotalTimeoutConstant;
			public int WriteTotalTimeoutMultiplier;
			public int WriteTotalTimeoutConstant;
		}


		[DllImport("kernel32.dll")]
		static extern bool GetCommTimeouts ( 
			int hFile, 
			ref COMMTIMEOUTS lpCommTimeouts
			);


		// DCB Structure
		private struct DCB 
		{
			public int DCBlength; 
			public int BaudRate; 
			// Win32's bit fields fBinary, fParity, fOutxCtsFlow, fOutxDsrFlow, fDtrControl (2 bits),
			// fDsrSensitivity, fTXContinueOnXoff, fOutX, fInX, fErrorChar, fNull, fRtsControl (2
			// bits), fAbortOnError and fDummy2 (17 bits) share this one 32-bit field.
			public int Flags; 
			public ushort wReserved; 
			public ushort XonLim; 
			public ushort XoffLim; 
			public byte ByteSize; 
			public byte Parity; 
			public byte StopBits; 
			public char XonChar; 
			public char XoffChar; 
			public char ErrorChar; 
			public char EofChar; 
			public char EvtChar; 
			public ushort wReserved1; 
		}


		[DllImport("kernel32.dll")]
		static extern bool GetCommState ( 
			int hFile, 
			ref DCB lpDCB
			);


		[DllImport("kernel32.dll")]
		static extern bool SetCommState ( 
			int hFile, 
			ref DCB lpDCB
			);


		[DllImport("kernel32.dll")]
		static extern bool SetCommTimeouts ( 
			int hFile, 
			ref COMMTIMEOUTS lpCommTimeouts
			);


		[DllImport("kernel32.dll")]
		static extern bool ReadFile ( 
			int hFile, 
			byte[] lpBuffer,
			int nNumberOfBytesToRead,
			ref int lpNumberOfBytesRead,
			ref OVERLAPPED lpOverlapped
			);


		[DllImport("kernel32.dll")]
		static extern bool WriteFile ( 
			int hFile, 
			byte[] lpBuffer,
			int  nNumberOfBytesToWrite,
			ref int lpNumberOfBytesWritten,
			ref OVERLAPPED  lpOverlapped
			);


		[DllImport("kernel32.dll")]
		static extern  bool CloseHandle ( 
			int hObject 
			);


		// OVERLAPPED STRUCTURE
		struct OVERLAPPED
		{
			public int Internal; 
			public int InternalHigh; 
			public int Offset; 
			public int OffsetHigh; 
			public int hEvent; 
		} 


		/// <summary>
		/// Handle shared by Open, Read, Write and Close; INVALID_HANDLE_VALUE means no port is
		/// open, and every method tests against it.
		/// </summary>
		int hComm = INVALID_HANDLE_VALUE;
		public int PortNum;
		public int BaudRate;	
		public byte ByteSize;
		public byte Parity;
		public byte StopBits;
		/// <summary>
		/// Used as the total read timeout constant in milliseconds; with the multiplier at zero, a
		/// Read waits at most this long whatever NumBytes is.
		/// </summary>
		public int ReadTimeout;

		// Opened Property
		public bool Opened=false;




		public Mycom()
		{
		}
		

		public void Open()
		{
			DCB dcb = new DCB();
			COMMTIMEOUTS ctoCommPort = new COMMTIMEOUTS();

			// Share mode 0 opens the port exclusively, so a second open of the same port fails
			// while this handle is held. The device namespace prefix lets COM10 and above open too.
			hComm =  CreateFile(@"\\.\COM" +  PortNum, GENERIC_READ | GENERIC_WRITE ,0 ,0 ,OPEN_EXISTING ,0 ,0);

			if (hComm == INVALID_HANDLE_VALUE)
				throw (new ApplicationException ("Comm Port Can Not Be Opened"));
		
			// Reading the current timeouts first keeps the driver's ReadIntervalTimeout, because
			// only the total fields below are overwritten.
			GetCommTimeouts(hComm,ref ctoCommPort );

			// Example: with ReadTimeout 500, Read(100) returns after at most 500 ms with the bytes
			// that arrived; zero write values mean writes have no total timeout.
			ctoCommPort.ReadTotalTimeoutConstant = ReadTimeout;
			ctoCommPort.ReadTotalTimeoutMultiplier = 0;
			ctoCommPort.WriteTotalTimeoutMultiplier = 0;
			ctoCommPort.WriteTotalTimeoutConstant = 0;
			SetCommTimeouts(hComm, ref ctoCommPort); 

			// Windows expects DCBlength to carry the structure's marshaled size when the DCB is
			// passed in.
			dcb.DCBlength = Marshal.SizeOf(dcb);

			// Fetching the current state first means Flags, the XON/XOFF limits and the special
			// characters keep the port's present values when SetCommState writes the structure
			// back.
			GetCommState(hComm , ref dcb);

			dcb.BaudRate =BaudRate;
			dcb.Parity = Parity;
			dcb.ByteSize =ByteSize;
			dcb.StopBits =StopBits;
			
			SetCommState(hComm , ref dcb);
			
			// Set only after every setup step has run; only Close clears it.
			Opened = true;
		}
		

		public void Close()
		{
			if (hComm != INVALID_HANDLE_VALUE)
			{
				CloseHandle(hComm);
				hComm = INVALID_HANDLE_VALUE;
				Opened = false;
			}
		} 


		// This function reads data from the serial port
		public byte[] Read(int NumBytes)
		{
			// The buffer is sized to the request, and the result is then trimmed to the count
			// actually read.
			byte[]lpInBuffer = new byte[NumBytes];
			int lpNumberOfBytesRead = 0;

			byte[]ReadBytes;

			if (hComm != INVALID_HANDLE_VALUE)
			{
				OVERLAPPED  lpOverlapped= new OVERLAPPED();

				ReadFile(hComm, 
					lpInBuffer, 
					NumBytes,
					ref lpNumberOfBytesRead,
					ref lpOverlapped 
					);

				// Example: with NumBytes 64 and only 10 bytes arriving before the timeout, the
				// caller gets a 10-byte array; if nothing arrives, it gets an empty array.
				ReadBytes = new byte[lpNumberOfBytesRead];
				Array.Copy(lpInBuffer,ReadBytes,lpNumberOfBytesRead);
			}
			
			else
			{
				throw (new ApplicationException ("Comm Port Not Open"));
			}

			return(ReadBytes);
		} 


		// This function writes data to the serial port
		public int Write(byte[] WriteBytes)
		{
			// Returned as WriteFile reports it, so it stays 0 if the call wrote nothing.
			int lpNumberOfBytesWritten=0;

			if (hComm != INVALID_HANDLE_VALUE)
			{			
				OVERLAPPED  lpOverlapped= new OVERLAPPED();

				WriteFile(hComm, 
					WriteBytes, 
					WriteBytes.Length,
					ref lpNumberOfBytesWritten,
					ref lpOverlapped 
					);
			}
			
			else
			{
				throw (new ApplicationException ("Comm Port Not Open"));
			}
			
			return(lpNumberOfBytesWritten);
		} 
}
}
