/*
 * Computes MD5 digests of streams or of chunks the caller feeds in, through a supplied MD5
 * provider, and keeps the result in Hash, which ToString renders as lowercase hex. It also
 * produces 64-bit hashes of strings through a native wrapper that all static methods share.
 * byteArrComputeHash reads one chunk ahead so that the last data goes through TransformFinalBlock,
 * while vComputeSubHash leaves that order to its caller. Cancel sets a flag that the stream loop
 * checks after each chunk.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Dalvonia
{
	public class HashGenerator
	{
		/// <summary>
		/// Carries running state between TransformBlock calls, and TransformFinalBlock completes
		/// it, so one digest must finish before the next starts.
		/// </summary>
		private MD5CryptoServiceProvider hashAlgorithm;
		private byte[] hash;
		private bool cancel;
		/// <summary>
		/// byteArrComputeHash reads this once when it starts, so changing BufferSize during a run
		/// does not affect that run.
		/// </summary>
		private int bufferSize = 4096;// 4k buffer size.
		private bool bIsFINALE = false;

		// Should be carrying out both operations i.e. c++ wrapper calling also.
		static ManagedCPPDLL.MurWrapper oMurWrapper; 
		public int BufferSize {
			get { return bufferSize; }
			set { bufferSize = value; }
		}

		public byte[] Hash {
			get{ return hash; }
		}

		public HashGenerator(MD5CryptoServiceProvider hashAlgorithm)
		{
			this.hashAlgorithm = hashAlgorithm;
		}
		// Calculate for a subset
		public void vComputeSubHash(byte[] buffer, long bytesRead, bool isFinal)
		{
			bIsFINALE = isFinal;
			// Callers pass chunks in order and mark only the last one as final, and only then is
			// Hash set; for example, three chunks give two TransformBlock calls and one
			// TransformFinalBlock.
			if(!isFinal)
			{
				hashAlgorithm.TransformBlock(buffer, 0, (int)bytesRead,
				                             buffer, 0);
			}
			else
			{
				hashAlgorithm.TransformFinalBlock(buffer, 0, (int)bytesRead);
				hash = hashAlgorithm.Hash;
			}
		}

		// To calculate total hash
		public byte[] byteArrComputeHash(Stream stream)
		{
			cancel = false;
			hash = null;

			int bufferLen = bufferSize;
			byte[] buffer;
			int readAheadBytesRead;
			long totalBytesLeft = stream.Length;
			long totalBytesRead = 0;
			
			// Initialization
			{
				buffer = new byte[bufferLen];

				// Reads the first chunk before the loop; an empty stream reads 0 here, so the loop
				// runs once and finalizes with zero bytes, giving the digest of empty input.
				readAheadBytesRead = stream.Read(buffer, 0, buffer.Length);

				totalBytesRead += readAheadBytesRead;
			}
			int i = 0;
			do
			{
				// Pauses 10 ms on every 100th chunk, which with 4 KB chunks is about once per 400
				// KB read.
				if((++i % 100) == 0)
				{
					System.Threading.Thread.Sleep(10);
				}
				int bytesRead = readAheadBytesRead;
				byte[] tmpBuffer = buffer;

				buffer = new byte[bufferLen];
				// Reading the next chunk first shows whether the held chunk is the last one, and
				// only the last may go through TransformFinalBlock.
				readAheadBytesRead = stream.Read(buffer, 0, buffer.Length);

				totalBytesRead += readAheadBytesRead;

				if (readAheadBytesRead == 0)
				{
					hashAlgorithm.TransformFinalBlock(tmpBuffer, 0, bytesRead);
				}
				else
				{
					hashAlgorithm.TransformBlock(tmpBuffer, 0, bytesRead,
					                             tmpBuffer, 0);
				}
			}while(readAheadBytesRead != 0 && !cancel);

			// Cancel is seen only after a chunk has been processed; when it is set, no digest is
			// produced and Hash stays null.
			if(cancel)
			{
				hashAlgorithm.Initialize();
				hash = null;
				return null;
			}
			hash = hashAlgorithm.Hash;
			return hash;
		}

		public static ulong sComputeHashForString(string sInputString)
		{
			// Makes backslash and slash forms hash alike and removes colons; for example,
			// C:\Data\a.txt becomes C/Data/a.txt.
			sInputString = sInputString.Replace("\\", "/").Replace(":", "");
			// Created on first use and kept in the static field for all later calls.
			if(oMurWrapper == null)
			{
				oMurWrapper = new ManagedCPPDLL.MurWrapper();
			}

			return oMurWrapper.CalculateMurmurHash(sInputString);
		}
		public static ulong sComputeHashForStringInvariant(string sInputString)
		{
            sInputString = sInputString.Replace("\\", "/").Replace(":", "");
			if(oMurWrapper == null)
			{
				oMurWrapper = new ManagedCPPDLL.MurWrapper();
			}

			// Invariant lowercasing makes paths that differ only in case hash to the same value.
			return oMurWrapper.CalculateMurmurHash(sInputString.ToLowerInvariant(), true);
		}
		public static ulong sComputeHashForString(string sInputString, bool isLower)
		{
            sInputString = sInputString.Replace("\\", "/").Replace(":", "");
			if(oMurWrapper == null)
			{
				oMurWrapper = new ManagedCPPDLL.MurWrapper();
			}

			return oMurWrapper.CalculateMurmurHash(sInputString, isLower);
		}
		/// <summary>
		/// Hashes the input as given, without replacing separators or removing colons.
		/// </summary>
		public static ulong uComputeHashForString(string sInput)
		{
			if(oMurWrapper == null)
			{
				oMurWrapper = new ManagedCPPDLL.MurWrapper();
			}

			return oMurWrapper.CalculateMurmurHash(sInput);
		}
		public static ulong uComputeHashForStringInvariant(string sInput)
		{
			if(oMurWrapper == null)
			{
				oMurWrapper = new ManagedCPPDLL.MurWrapper();
			}

			return oMurWrapper.CalculateMurmurHash(sInput.ToLowerInvariant(), true);
		}

		public override string ToString ()
		{
			StringBuilder hashString = new StringBuilder();
			// Returns an empty string until a digest completes, and after a cancelled run.
			if(hash != null)
			{
				foreach (byte b in this.Hash)
				{
					hashString.Append(b.ToString("x2"));
				}
			}
			return hashString.ToString();
		}

		public void Cancel ()
		{
			cancel = true;
		}
	}
}
