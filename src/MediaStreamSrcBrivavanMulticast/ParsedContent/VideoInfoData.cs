/*
 * Plain holder for five integer stream values, each exposed through a get/set property over a
 * private field. No setter checks its value.
 */
using System.Windows;
namespace MediaStreamSrcBrivavanMulticast.ParsedContent
{
    class VideoInfoData
    {
        public VideoInfoData()
        {

        }
        public int AdaptationField
        {
            get { return adaptationField; }
            set { adaptationField = value; }
        }
        public int ProgramID
        {
            get { return programid; }
            set { programid = value; }
        }
        public int VideoPid
        {
            get { return videoPID;}
            set { videoPID = value; }
        }
        public int AudioPid
        {
            get { return audioPID;}
            set { audioPID = value; }
        }
        public int MinimumPadding
        {
            get { return minimumPadding; }
            set { minimumPadding = value; }
        }
        /// <summary>
        /// Backing fields start at 0 because no constructor sets them, so a value that was never
        /// set reads as 0.
        /// </summary>
        private int adaptationField;
        private int programid;
        private int videoPID;
        private int audioPID;
        private int minimumPadding;

    }
}
