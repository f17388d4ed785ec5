using System;

namespace MediaStreamSrcBrivavanMulticast.Model
{
	/// <summary>
	/// Static helpers for the AVC decoder setup record and the H.264 sequence parameter set it
	/// carries (ITU-T H.264 7.3.2.1.1 and Annex E.1.1).
	/// </summary>
	public class H264Utils
	{
		/// <summary>
		/// Sample aspect ratios of Table E-1, indexed by aspect_ratio_idc; 255 is Extended_SAR.
		/// </summary>
		private static int[,] SAR_TABLE = { { 0, 0 }, { 1, 1 }, { 12, 11 }, { 10, 11 }, { 16, 11 }, { 40, 33 }, { 24, 11 }, { 20, 11 },
			{ 32, 11 }, { 80, 33 }, { 18, 11 }, { 15, 11 }, { 64, 33 }, { 160, 99 }, { 4, 3 }, { 3, 2 }, { 2, 1 } };

		/// <summary>
		/// Reads the record that RTPUtils.formatH264CodecConfig writes: version, three profile-level
		/// bytes, the NAL length size, the SPS count in the low 5 bits and each SPS behind a 16-bit
		/// length, then the PPS count and each PPS behind a 16-bit length. Only the first SPS is
		/// kept. Returns null when a length runs past len.
		/// </summary>
		public static H264CodecConfigParts breakApartAVCC(byte[] buffer, int offset, int len)
		{
			if (buffer == null || len < 6 || offset + len > buffer.Length)
			{
				return null;
			}
			H264CodecConfigParts parts = new H264CodecConfigParts();
			parts.profileLevel = new byte[3];
			Array.Copy(buffer, offset + 1, parts.profileLevel, 0, 3);
			int pos = 5;
			int spsCount = buffer[offset + pos] & 0x1F;
			pos++;
			for (int i = 0; i < spsCount; i++)
			{
				byte[] sps = readParameterSet(buffer, offset, len, pos);
				if (sps == null)
				{
					return null;
				}
				pos += 2 + sps.Length;
				if (parts.sps == null)
				{
					parts.sps = sps;
				}
			}
			if (pos >= len)
			{
				return null;
			}
			int ppsCount = buffer[offset + pos] & 0xFF;
			pos++;
			for (int i = 0; i < ppsCount; i++)
			{
				byte[] pps = readParameterSet(buffer, offset, len, pos);
				if (pps == null)
				{
					return null;
				}
				pos += 2 + pps.Length;
				parts.addPPS(pps);
			}
			return parts;
		}

		/// <summary>
		/// Reads one parameter set behind its 16-bit big-endian length at pos; null when it runs
		/// past len.
		/// </summary>
		private static byte[] readParameterSet(byte[] buffer, int offset, int len, int pos)
		{
			if (pos + 2 > len)
			{
				return null;
			}
			int psLen = BufferUtils.byteArrayToInt(buffer, offset + pos, 2);
			if (pos + 2 + psLen > len)
			{
				return null;
			}
			byte[] ps = new byte[psLen];
			Array.Copy(buffer, offset + pos + 2, ps, 0, psLen);
			return ps;
		}

		/// <summary>
		/// The SPS and then each PPS, each behind a 00 00 00 01 start code; null when the SPS or the
		/// PPS list is missing.
		/// </summary>
		public static byte[] configPartsToSmoothPrivateData(H264CodecConfigParts parts)
		{
			if (parts == null || parts.sps == null || parts.ppss == null)
			{
				return null;
			}
			int size = 4 + parts.sps.Length;
			foreach (byte[] pps in parts.ppss)
			{
				size += 4 + pps.Length;
			}
			byte[] buffer = new byte[size];
			int pos = writeStartCodeUnit(buffer, 0, parts.sps);
			foreach (byte[] pps in parts.ppss)
			{
				pos = writeStartCodeUnit(buffer, pos, pps);
			}
			return buffer;
		}

		private static int writeStartCodeUnit(byte[] buffer, int pos, byte[] nalUnit)
		{
			buffer[pos + 3] = 1;
			Array.Copy(nalUnit, 0, buffer, pos + 4, nalUnit.Length);
			return pos + 4 + nalUnit.Length;
		}

		/// <summary>
		/// Decodes the first SPS of the record. Returns null when the record or the SPS cannot be
		/// read.
		/// </summary>
		public static H264CodecConfigInfo decodeAVCC(byte[] avcc)
		{
			if (avcc == null)
			{
				return null;
			}
			H264CodecConfigParts parts = breakApartAVCC(avcc, 0, avcc.Length);
			if (parts == null || parts.sps == null || parts.sps.Length < 4)
			{
				return null;
			}
			try
			{
				return decodeSPS(removeEmulationPrevention(parts.sps));
			}
			catch (Exception)
			{
				// Reading past the end of the SPS.
				return null;
			}
		}

		/// <summary>
		/// Drops the emulation-prevention byte of each 00 00 03, so 00 00 03 01 becomes 00 00 01.
		/// </summary>
		private static byte[] removeEmulationPrevention(byte[] nalUnit)
		{
			byte[] rbsp = new byte[nalUnit.Length];
			int len = 0;
			int zeros = 0;
			for (int i = 0; i < nalUnit.Length; i++)
			{
				if (zeros >= 2 && nalUnit[i] == 3)
				{
					zeros = 0;
					continue;
				}
				zeros = (nalUnit[i] == 0) ? zeros + 1 : 0;
				rbsp[len] = nalUnit[i];
				len++;
			}
			byte[] ret = new byte[len];
			Array.Copy(rbsp, 0, ret, 0, len);
			return ret;
		}

		private static H264CodecConfigInfo decodeSPS(byte[] sps)
		{
			H264CodecConfigInfo info = new H264CodecConfigInfo();
			BitReader bitReader = new BitReader(sps);
			bitReader.skip(8); // NAL unit header
			info.profileIDC = bitReader.getInt(8);
			bitReader.skip(8); // constraint flags
			info.levelIDC = bitReader.getInt(8);
			info.spsID = bitReader.readExpGolomb();

			info.chromaFormatIDC = 1;
			int p = info.profileIDC;
			if (p == 100 || p == 110 || p == 122 || p == 244 || p == 44 || p == 83 || p == 86 || p == 118 || p == 128 || p == 138 || p == 139 || p == 134 || p == 135)
			{
				info.chromaFormatIDC = bitReader.readExpGolomb();
				if (info.chromaFormatIDC == 3)
				{
					info.residualColorTransformFlag = bitReader.getInt(1);
				}
				info.bitDepthLumaMinus8 = bitReader.readExpGolomb();
				info.bitDepthChromaMinus8 = bitReader.readExpGolomb();
				info.transformBypass = bitReader.getInt(1);
				info.scalingMatrixFlag = bitReader.getInt(1);
				if (info.scalingMatrixFlag == 1)
				{
					int count = (info.chromaFormatIDC != 3) ? 8 : 12;
					for (int i = 0; i < count; i++)
					{
						if (bitReader.getInt(1) == 1)
						{
							skipScalingList(bitReader, (i < 6) ? 16 : 64);
						}
					}
				}
			}

			info.log2MaxFrameNum = bitReader.readExpGolomb() + 4;
			info.pocType = bitReader.readExpGolomb();
			if (info.pocType == 0)
			{
				info.log2MaxPocLSB = bitReader.readExpGolomb() + 4;
			}
			else if (info.pocType == 1)
			{
				info.deltaPicOrderAlwaysZeroFlag = bitReader.getInt(1);
				info.offsetForNonRefPic = bitReader.readExpGolombSigned();
				info.offsetForTopToBottomField = bitReader.readExpGolombSigned();
				info.pocCycleLength = bitReader.readExpGolomb();
				info.offsetForRefFrame = new int[info.pocCycleLength];
				for (int i = 0; i < info.pocCycleLength; i++)
				{
					info.offsetForRefFrame[i] = bitReader.readExpGolombSigned();
				}
			}

			info.refFrameCount = bitReader.readExpGolomb();
			info.gapsInFrameNumAllowedFlag = bitReader.getInt(1);
			info.mbWidth = bitReader.readExpGolomb() + 1;
			int mapUnitsHeight = bitReader.readExpGolomb() + 1;
			info.frameMBSOnlyFlag = bitReader.getInt(1);
			if (info.frameMBSOnlyFlag == 0)
			{
				info.mbAFF = bitReader.getInt(1);
			}
			// Field pictures code map units of two macroblock rows.
			info.mbHeight = (2 - info.frameMBSOnlyFlag) * mapUnitsHeight;
			info.adjWidth = info.mbWidth * 16;
			info.adjHeight = info.mbHeight * 16;
			info.direct8x8InferenceFlag = bitReader.getInt(1);

			info.crop = bitReader.getInt(1);
			if (info.crop == 1)
			{
				// Crop offsets count chroma samples, or pairs of lines for field pictures.
				int cropUnitX = 1;
				int cropUnitY = 2 - info.frameMBSOnlyFlag;
				if (info.residualColorTransformFlag == 0 && info.chromaFormatIDC != 0)
				{
					cropUnitX = (info.chromaFormatIDC == 3) ? 1 : 2;
					cropUnitY *= (info.chromaFormatIDC == 1) ? 2 : 1;
				}
				info.cropLeft = bitReader.readExpGolomb() * cropUnitX;
				info.cropRight = bitReader.readExpGolomb() * cropUnitX;
				info.cropTop = bitReader.readExpGolomb() * cropUnitY;
				info.cropBottom = bitReader.readExpGolomb() * cropUnitY;
			}
			info.width = info.adjWidth - info.cropLeft - info.cropRight;
			info.height = info.adjHeight - info.cropTop - info.cropBottom;

			info.vuiParametersPresentFlag = bitReader.getInt(1);
			if (info.vuiParametersPresentFlag == 1)
			{
				info.aspectRatioInfoPresentFlag = bitReader.getInt(1);
				if (info.aspectRatioInfoPresentFlag == 1)
				{
					info.aspectRatioIDC = bitReader.getInt(8);
					if (info.aspectRatioIDC == 255)
					{
						info.sarNum = bitReader.getInt(16);
						info.sarDen = bitReader.getInt(16);
					}
					else if (info.aspectRatioIDC < SAR_TABLE.GetLength(0))
					{
						info.sarNum = SAR_TABLE[info.aspectRatioIDC, 0];
						info.sarDen = SAR_TABLE[info.aspectRatioIDC, 1];
					}
				}
				if (bitReader.getInt(1) == 1) // overscan_info_present_flag
				{
					bitReader.skip(1);
				}
				info.videoSignalTypePresentFlag = bitReader.getInt(1);
				if (info.videoSignalTypePresentFlag == 1)
				{
					info.videoFormat = bitReader.getInt(3);
					info.videoFullRange = bitReader.getInt(1);
					if (bitReader.getInt(1) == 1) // colour_description_present_flag
					{
						bitReader.skip(24);
					}
				}
				if (bitReader.getInt(1) == 1) // chroma_loc_info_present_flag
				{
					bitReader.readExpGolomb();
					bitReader.readExpGolomb();
				}
				if (bitReader.getInt(1) == 1) // timing_info_present_flag
				{
					info.timingNumUnitsInTick = bitReader.getLong(32);
					info.timingTimescale = bitReader.getLong(32);
					info.timingFixedFrameRateFlag = bitReader.getInt(1);
					if (info.timingNumUnitsInTick > 0)
					{
						info.frameRate = (double)info.timingTimescale / (2 * info.timingNumUnitsInTick);
					}
				}
			}

			info.displayWidth = info.width;
			if (info.sarNum > 0 && info.sarDen > 0)
			{
				info.displayWidth = info.width * info.sarNum / info.sarDen;
			}
			info.displayHeight = info.height;
			return info;
		}

		private static void skipScalingList(BitReader bitReader, int size)
		{
			int lastScale = 8;
			int nextScale = 8;
			for (int j = 0; j < size; j++)
			{
				if (nextScale != 0)
				{
					int deltaScale = bitReader.readExpGolombSigned();
					nextScale = (lastScale + deltaScale + 256) % 256;
				}
				lastScale = (nextScale == 0) ? lastScale : nextScale;
			}
		}

		public static string profileIDCToString(int profileIDC)
		{
			switch (profileIDC)
			{
				case 66:
					return "Baseline";
				case 77:
					return "Main";
				case 88:
					return "Extended";
				case 100:
					return "High";
				case 110:
					return "High10";
				case 122:
					return "High422";
				case 244:
					return "High444";
			}
			return "Unknown[" + profileIDC + "]";
		}

		/// <summary>
		/// 9 is level 1b; otherwise the level as written, so 31 gives "3.1" and 10 gives "1".
		/// </summary>
		public static string levelIDCToString(int levelIDC)
		{
			if (levelIDC == 9)
			{
				return "1b";
			}
			string levelStr = "" + (levelIDC / 10);
			if ((levelIDC % 10) != 0)
			{
				levelStr += "." + (levelIDC % 10);
			}
			return levelStr;
		}
	}
}
