using System;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace BraroLin {
    // запрос не удался; мог ли он дойти до хоста, указывает MayHaveArrived
    internal sealed class CdnFailure : Exception {
        /// <summary>
        /// When this is true, the request may have been handled by the host, so repeating it may
        /// not be harmless.
        /// </summary>
        public readonly bool MayHaveArrived;
        public CdnFailure(string message, bool mayHaveArrived) : base(message) { MayHaveArrived = mayHaveArrived; }
    }
}
