/*
 * Lays out one SPS and a list of PPS arrays as a byte record: version byte 1, three profile bytes,
 * two fixed bytes, the length-prefixed SPS, a PPS count byte and then each length-prefixed PPS.
 */
using System;
using System.Collections.Generic;

namespace MediaStreamSrcBrivavanMulticast.Model
{
	public class RTPUtils
	{
		public static void writeCodecConfig(RTPTrack rtpTrack, long adjTimecode, byte[] codecConfig)
		{
		}

		public static void writeCodecConfig(RTPTrack rtpTrack, int videoCodec, long adjTimecode, byte[] codecConfig)
		{
		}

		public static byte[] formatH264CodecConfig(byte[] sps, IList<byte[]> ppss, byte[] profileLevel)
		{
			byte[] buffer = null;
			// Example: a 10-byte SPS and two 4-byte PPS give 8 + 10 + 1 + 6 + 6 = 31 bytes.
			int bufferSize = 8 + sps.Length + 1; // sps + pps
			foreach (byte[] pps in ppss)
			{
				bufferSize += 2 + pps.Length;
			}
			buffer = new byte[bufferSize];
			buffer[0] = 0x01;
			bool done = false;
			if (profileLevel != null)
			{
				if (profileLevel.Length >= 3)
				{
					buffer[1] = profileLevel[0];
					buffer[2] = profileLevel[1];
					buffer[3] = profileLevel[2];
					done = true;
				}
			}
			// Without at least three profileLevel bytes, sps[1] to sps[3] are used, so the SPS
			// then needs four bytes or more.
			if (!done)
			{
				buffer[1] = sps[1];
				buffer[2] = sps[2];
				buffer[3] = sps[3];
			}
			buffer[4] = 0xFF;
			buffer[5] = 0xE1;
			buffer[6] = (byte)((sps.Length >> 8) & 0xFF);
			buffer[7] = (byte)(sps.Length & 0xFF);
			Array.Copy(sps, 0, buffer, 8, sps.Length);

			// The count keeps only its low eight bits, and each length keeps only its low sixteen
			// bits.
			buffer[8 + sps.Length] = (byte)(ppss.Count & 0xFF);
			int position = 8 + sps.Length + 1;
			foreach (byte[] pps in ppss)
			{
				buffer[position] = (byte)((pps.Length >> 8) & 0xFF);
				buffer[position + 1] = (byte)(pps.Length & 0xFF);
				Array.Copy(pps, 0, buffer, position + 2, pps.Length);
				position += 2 + pps.Length;
			}
			return buffer;
		}
	}
}
