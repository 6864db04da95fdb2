using System;

namespace BLL
{
    /// <summary>
    /// The base of the business classes: a plain disposable object, so a caller can use it in a using block.
    /// </summary>
    public class BllDisposable : IDisposable
    {
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
