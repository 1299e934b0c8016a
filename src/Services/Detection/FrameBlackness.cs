using OpenCvSharp;

namespace GI_Subtitles.Services.Detection
{
    // The single source for the cutscene letterbox test
    public static class FrameBlackness
    {
        public const int SampleRows = 8;

        // Enough columns that a screen which lights a sliver at the far edge still
        // reads
        public const int SampleColumns = 32;

        // Every sampled channel must be at or below this for a frame to be black
        public const byte BlackLevel = 8;

        /// <summary>True if every sampled pixel is at or below the black level.</summary>
        public static unsafe bool IsBlack(Mat frame)
        {
            // A missing or empty frame counts as black.
            if (frame == null || frame.Empty())
                return true;

            int channels = frame.Channels();
            // Only 8-bit frames are tested; any other depth reads as not black.
            if (frame.Depth() != MatType.CV_8U)
                return false;

            int rows = frame.Rows, cols = frame.Cols;
            // At most three channels are tested, so a fourth is ignored.
            int testedChannels = channels < 3 ? channels : 3;
            long stride = frame.Step();
            byte* data = frame.DataPointer;

            // A 1080-row frame steps 135 rows from row 67, giving 8 rows. 1920 columns step 60
            // from 30, giving 32. Under 8 rows, every row is sampled.
            int rowStep = System.Math.Max(1, rows / SampleRows);
            int colStep = System.Math.Max(1, cols / SampleColumns);

            for (int y = rowStep / 2; y < rows; y += rowStep)
            {
                byte* row = data + y * stride;
                for (int x = colStep / 2; x < cols; x += colStep)
                {
                    byte* px = row + (long)x * channels;
                    for (int c = 0; c < testedChannels; c++)
                        if (px[c] > BlackLevel)
                            return false;
                }
            }
            return true;
        }
    }
}
