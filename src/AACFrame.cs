/*
 * Holds the settings of one AAC audio frame as plain get/set pairs: the sample rate and its index,
 * the channel count and its index, size, rdb, the profile object type and an error-bits flag. The
 * sample count is not stored but computed from rdb. toString gathers the fields into a one-line
 * summary and names the object type through AACUtils.
 */
namespace MediaStreamSrcBrivavanMulticast.Model
{
    public class AACFrame
    {        
        int rateIndex;
	    int sampleRate;
	    int size;
	    int channelIndex;
	    int channels;
	    int rdb;
	    int profileObjectType = 2;  // AAC-LC = 2       
	    bool errorBitsAbsent = true;
           
        /// <summary>
        /// The constructor assigns nothing, so numbers start at 0, profileObjectType at 2 and
        /// errorBitsAbsent at true until a setter runs.
        /// </summary>
        public AACFrame()
        {            

        }      

        public int getSampleRate() 
        {
            return sampleRate;
        }

        public void setSampleRate(int sampleRate) 
        {
            this.sampleRate = sampleRate;
        }

        public int getSize() 
        {
            return size;
        }

        public void setSize(int size) 
        {
            this.size = size;
        }

        public int getChannels() 
        {
            return channels;
        }

        public void setChannels(int channels) 
        {
            this.channels = channels;
        }

        public int getRdb() 
        {
            return rdb;
        }

        public void setRdb(int rdb) 
        {
            this.rdb = rdb;
        }

        /**
         * The number of audio samples in a AAC frame = (AAC-ADTS Frames in Payload + 1) * 1024
         * @return number of audio samples in this AAC frame
         */
        public int getSampleCount() 
        {
            // Example: rdb 0 gives 1024 samples and rdb 3 gives 4096. The result follows any
            // setRdb call at once.
            return (rdb + 1) * 1024;
        }

        public int getRateIndex() 
        {
            return rateIndex;
        }

        public void setRateIndex(int rateIndex) 
        {
            this.rateIndex = rateIndex;
        }

        public int getChannelIndex() 
        {
            return channelIndex;
        }

        public void setChannelIndex(int channelIndex) 
        {
            this.channelIndex = channelIndex;
        }

        public bool isErrorBitsAbsent() 
        {
            return errorBitsAbsent;
        }

        public void setErrorBitsAbsent(bool errorBitsAbsent) 
        {
            this.errorBitsAbsent = errorBitsAbsent;
        }

        public int getProfileObjectType() 
        {
            return profileObjectType;
        }

        public void setProfileObjectType(int profileObjectType) 
        {
            this.profileObjectType = profileObjectType;
        }

        public string toString() 
        {
            // Size is printed only when it is positive, so a frame whose size was never set (0)
            // prints without it.
            return "{AACFrame: codec:AAC" +
            ", channels:" + channels +
            ", frequency:" + sampleRate +
            ", samplesPerFrame:" + getSampleCount() +
            ", objectType:" + AACUtils.profileObjectTypeToString(profileObjectType) +
                    (size > 0 ? ", size:" + size : "") +
            "}";
        }   
    }
}
