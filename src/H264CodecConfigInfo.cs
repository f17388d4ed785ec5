/*
 * Holds H.264 parameter-set data in two shapes. H264CodecConfigParts keeps raw SPS and PPS byte
 * arrays plus profile bytes and renders them as text. H264CodecConfigInfo is a record of decoded
 * SPS fields with getters and a one-line summary. Neither class parses anything itself; the public
 * fields are filled from outside.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MediaStreamSrcBrivavanMulticast.Model
{
	public class H264CodecConfigParts
	{
		public byte[] sps = null;
		public IList<byte[]> ppss = null;
		public byte[] profileLevel = null;

		public void addPPS(byte[] pps)
		{
			// The list is created on first use, so ppss stays null until a PPS is added. Order and
			// duplicates are kept.
			if (ppss == null)
			{
				ppss = new List<byte[]>();
			}
			ppss.Add(pps);
		}

		public string getProfileLevelIdStr()
		{
			string profileLevelIdStr = "";
			if (profileLevel != null)
			{
				// Lowercase hex: {0x42, 0xE0, 0x1F} gives "42e01f". A null profileLevel gives an
				// empty string.
				profileLevelIdStr = BufferUtils.encodeHexString(profileLevel);
			}
			return profileLevelIdStr;
		}

		public string getSpropParameterSetsStr()
		{
			StringBuilder sb = new StringBuilder();
			if (sps != null)
			{
				sb.Append(Convert.ToBase64String(sps));
			}
			if (ppss != null)
			{
				foreach (byte[] pps in ppss)
				{
					// The comma goes only between entries, giving the SPS first and then each PPS,
					// all in Base64, as in an SDP sprop-parameter-sets value. With no SPS, the
					// first PPS has no leading comma.
					if (sb.Length > 0)
					{
						sb.Append(",");
					}
					sb.Append(Convert.ToBase64String(pps));
				}
			}
			return sb.ToString();
		}

		public string toString()
		{
			return getSpropParameterSetsStr();
		}
	}

	public class H264CodecConfigInfo
	{
		public int profileIDC;
		public int levelIDC;
		public int spsID;
		public int chromaFormatIDC;
		public int residualColorTransformFlag;
		public int bitDepthLumaMinus8;
		public int bitDepthChromaMinus8;
		public int transformBypass;
		public int scalingMatrixFlag;
		public int log2MaxFrameNum;
		public int pocType;
		public int log2MaxPocLSB;
		public int deltaPicOrderAlwaysZeroFlag;
		public int offsetForNonRefPic;
		public int offsetForTopToBottomField;
		public int pocCycleLength;
		public int[] offsetForRefFrame = null;

		public int refFrameCount;
		public int gapsInFrameNumAllowedFlag;
		public int mbWidth;
		public int mbHeight;
		public int frameMBSOnlyFlag;
		public int mbAFF;
		public int adjWidth;
		public int adjHeight;
		public int direct8x8InferenceFlag;
		public int crop;

		public int cropLeft;
		public int cropRight;
		public int cropTop;
		public int cropBottom;

		public int vuiParametersPresentFlag;
		public int videoSignalTypePresentFlag;
		public int videoFormat;
		public int videoFullRange;

		public long timingNumUnitsInTick;
		public long timingTimescale;
		public int timingFixedFrameRateFlag;
		public double frameRate;

		public int sarNum;
		public int sarDen;
		public int aspectRatioIDC;
		public int aspectRatioInfoPresentFlag;

		/// <summary>
		/// These start at zero, and the frame and display getters return them as they are.
		/// </summary>
		public int height = 0;
		public int width = 0;
		public int displayHeight = 0;
		public int displayWidth = 0;


		public string toString()
		{
			var sb = new StringBuilder();
			sb.Append("{H264CodecConfigInfo: ");
			// The codec is fixed at H.264, the same value getCodec returns.
			sb.Append("codec:" + FLVUtils.videoCodecToString(IVHost.CODEC_VIDEO_H264) + ", ");
			sb.Append("profile:" + H264Utils.profileIDCToString(profileIDC) + ", ");
			sb.Append("level:" + H264Utils.levelIDCToString(levelIDC) + ", ");
			sb.Append("frameSize:" + width + "x" + height + ", ");
			sb.Append("displaySize:" + displayWidth + "x" + displayHeight + ", ");
			// Frame rate, pixel aspect ratio, crop and mbAFF are listed only when they hold
			// positive values.
			if (frameRate > 0)
			{
				sb.Append("frameRate:" + frameRate + ", ");
			}
			if (sarNum > 0 && sarDen > 0)
			{
				sb.Append("PAR:" + sarNum + ":" + sarDen + ", ");
			}
			if (cropLeft > 0 || cropRight > 0 || cropTop > 0 || cropBottom > 0)
			{
				sb.Append("crop: l:" + cropLeft + " r:" + cropRight + " t:" + cropTop + " b:" + cropBottom + ", ");
			}
			if (mbAFF > 0)
			{
				sb.Append("mbAFF:true, ");
			}
			// Every segment ends with ", ", so trimming two characters drops the last separator
			// before the closing brace.
			sb.Length = (sb.Length - 2);
			sb.Append("}");
			return sb.ToString();
		}

		public int getFrameWidth()
		{
			return width;
		}

		public int getFrameHeight()
		{
			return height;
		}

		public int getDisplayWidth()
		{
			return displayWidth;
		}

		public int getDisplayHeight()
		{
			return displayHeight;
		}

		public int getProfile()
		{
			return profileIDC;
		}

		public int getLevel()
		{
			return levelIDC;
		}

		public double getFrameRate()
		{
			return frameRate;
		}

		/// <summary>
		/// Always H.264 for this class, matching the codec used in toString.
		/// </summary>
		public int getCodec()
		{
			return IVHost.CODEC_VIDEO_H264;
		}
	}
}
