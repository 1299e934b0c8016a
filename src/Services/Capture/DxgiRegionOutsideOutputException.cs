/*
 * A sealed exception that carries only a message; handlers catching InvalidOperationException
 * catch it too.
 */
using System;
using System.Drawing.Imaging;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Capture
{
    public sealed class DxgiRegionOutsideOutputException : InvalidOperationException
    {
        public DxgiRegionOutsideOutputException(string message) : base(message) { }
    }
}
