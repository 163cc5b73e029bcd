using System;
namespace Analysis
{
    /// <summary>
    /// Thrown by SceneParser when a scene cannot be read or transformed.
    /// </summary>
    public class ThumbnailException : Exception
    {
        public ThumbnailException(string message) : base(message) { }
    }
}
