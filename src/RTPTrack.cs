/*
 * Represents one track of an RTP stream. It stores string track info, a timescale, a track type
 * and a codec-config byte array, which setCodecConfig splits into sps and ppss through
 * H264Utils.breakApartAVCC. Frames and codec config go to the owning RTPStream's frame receiver,
 * along with a codec id that getCodec reads from that stream's publish settings. setStream must
 * run before any notify or codec-id call, since those calls dereference rtpStream. Getters return
 * the stored references, not copies.
 */
using System.Collections.Generic;

namespace MediaStreamSrcBrivavanMulticast.Model
{
	public class RTPTrack
	{
		private int timescale = 90000;
		/// <summary>
		/// Guards trackInfos, codecConfig, sps and ppss. timescale, trackType and rtpStream are
		/// read and written without it.
		/// </summary>
		private object streamLock = new object();
		/// <summary>
		/// Reads through IDictionary reach BrivavanDictionary's indexer, so getTrackInfo gives null
		/// on a missing key. Add throws on a duplicate key.
		/// </summary>
		private IDictionary<string, string> trackInfos = new BrivavanDictionary<string, string>();
		private byte[] codecConfig = null;
		private byte[] sps = null;
		private IList<byte[]> ppss = null;
		private RTPStream rtpStream;
		private string trackName = null;
		private int trackType = 0;

		public RTPTrack(string trackName)
		{
			this.trackName = trackName;
		}

		public void notifyMediaFrame(int mediaType, int frameType, long timecode, byte[] buffer, int offset, int len)
		{
			// With no receiver, the frame is silently dropped. A null rtpStream throws
			// NullReferenceException here.
			IMediaFrameReceiver listener = rtpStream.getFrameReceiver();
			if (listener != null)
			{
				// getCodec runs for each frame, so a change to the stream's publish codec id
				// applies from the next frame.
				listener.onMediaFrame(this, mediaType, getCodec(), frameType, timecode, buffer, offset, len);
			}
		}

		public void notifyCodecConfig(int mediaType, byte[] buffer, int offset, int len)
		{
			IMediaFrameReceiver listener = rtpStream.getFrameReceiver();
			if (listener != null)
			{
				listener.onCodecConfig(this, mediaType, getCodec(), buffer, offset, len);
			}
		}

		public int getCodec()
		{
			// The audio track type selects the audio codec id; any other type uses the video one.
			if (trackType == RTPPacket.TYPE_AUDIO)
			{
				return getPublishAudioCodecId();
			}
			return getPublishVideoCodecId();
		}

		public void extractCodecConfigFromTrackInfo()
		{
		}

		public IList<string> getTrackInfoKeys()
		{
			IList<string> infoKeys = new List<string>();
			lock (streamLock)
			{
				// Keys are copied under the lock, so the returned list is a snapshot that later
				// addTrackInfo calls do not change.
				foreach (string key in trackInfos.Keys)
				{
					infoKeys.Add(key);
				}
			}
			return infoKeys;
		}

		public void addTrackInfo(string key, string value)
		{
			lock (streamLock)
			{
				trackInfos.Add(key, value);
			}
		}

		public string getTrackInfo(string key)
		{
			lock (streamLock)
			{
				return trackInfos[key];
			}
		}

		public void setStream(RTPStream rtpStream)
		{
			this.rtpStream = rtpStream;
		}

		public string getTrackId()
		{
			return trackName;
		}

		public bool isWaitForFirstEnd()
		{
			return true;
		}

		public void checkSendMetadata(long timecode)
		{
		}

		public RTPStream getRTPStream()
		{
			return rtpStream;
		}

		public RTPStream getStream()
		{
			return rtpStream;
		}

		public int getPublishAudioCodecId()
		{
			// Reaches the publish settings through two getStream hops; the audio and video ids are
			// stored there, not in the track.
			return getStream().getStream().getPublishAudioCodecId();
		}

		public void setPublishAudioCodecId(int publishAudioCodecId)
		{
			getStream().getStream().setPublishAudioCodecId(publishAudioCodecId);
		}

		public int getPublishVideoCodecId()
		{
			return getStream().getStream().getPublishVideoCodecId();
		}

		public void setPublishVideoCodecId(int publishVideoCodecId)
		{
			getStream().getStream().setPublishVideoCodecId(publishVideoCodecId);
		}

		public int getTimescale()
		{
			return timescale;
		}

		public void setTimescale(int timescale)
		{
			this.timescale = timescale;
		}

		public byte[] getProfileLevelIdBytes()
		{
			return null;
		}

		public bool isCodecConfig()
		{
			bool isCodecConfig = false;
			lock (streamLock)
			{
				isCodecConfig = (codecConfig != null);
			}
			return isCodecConfig;
		}

		public byte[] getSPS()
		{
			byte[] retSPS = null;
			lock (streamLock)
			{
				retSPS = sps;
			}
			return retSPS;
		}

		public IList<byte[]> getPPS()
		{
			IList<byte[]> retPPSs = null;
			lock (streamLock)
			{
				// Returns the list produced by breakApartAVCC itself, so any change a caller makes
				// to it shows up here too.
				retPPSs = ppss;
			}
			return retPPSs;
		}

		public byte[] getCodecConfig()
		{
			byte[] retCodecConfig = null;
			lock (streamLock)
			{
				retCodecConfig = codecConfig;
			}
			return retCodecConfig;
		}

		public void setCodecConfig(byte[] codecConfig)
		{
			this.codecConfig = codecConfig;
			lock (streamLock)
			{
				this.codecConfig = codecConfig;
				// sps and ppss are cleared first, so a null config, or one for which
				// breakApartAVCC returns null, leaves no values from the previous config.
				ppss = null;
				sps = null;
				if (this.codecConfig != null)
				{
					H264CodecConfigParts parts = H264Utils.breakApartAVCC(this.codecConfig, 0, this.codecConfig.Length);
					if (parts != null)
					{
						ppss = parts.ppss;
						sps = parts.sps;
					}
				}
			}
			// Runs outside the lock so the listener never runs while it is held; clearing with a
			// null codecConfig notifies nobody.
			if (codecConfig != null)
			{
				// trackType is passed as the media type, and the whole array from offset 0 is
				// sent.
				notifyCodecConfig(trackType, codecConfig, 0, codecConfig.Length);
			}
		}

		public int getTrackType()
		{
			return trackType;
		}

		public void setTrackType(int trackType)
		{
			this.trackType = trackType;
		}
	}
}
