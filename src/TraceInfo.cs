using System;
using System.Diagnostics;

namespace Jaldetra.Core.Tracing
{
    /// <summary>
    /// Traces d'une classe, écrites dans les listeners de System.Diagnostics.Trace
    /// </summary>
    public class TraceInfo
    {
        /// <summary>
        /// Source des traces : le nom complet du type tracé
        /// </summary>
        private readonly string source;
        /// <summary>
        /// Active les traces verbeuses
        /// </summary>
        private readonly bool verbose;

        /// <summary>
        /// Traces du type donné
        /// </summary>
        /// <param name="type">Type tracé</param>
        /// <param name="verbose">Active les traces verbeuses</param>
        public TraceInfo(Type type, bool verbose)
        {
            source = type.FullName;
            this.verbose = verbose;
        }

        /// <summary>
        /// Ecrit une trace verbeuse formatée dans chaque listener de Trace.Listeners
        /// </summary>
        /// <param name="format">Format du message</param>
        /// <param name="args">Valeurs du format</param>
        public void WriteVerbose(string format, params object[] args)
        {
            if (!verbose)
            {
                return;
            }
            // Trace has no verbose counterpart of TraceInformation, so each listener gets the event
            // itself, with its own filter applied.
            foreach (TraceListener listener in Trace.Listeners)
            {
                listener.TraceEvent(new TraceEventCache(), source, TraceEventType.Verbose, 0, format, args);
            }
        }

        /// <summary>
        /// Vide les listeners de Trace.Listeners
        /// </summary>
        public void FlushListeners()
        {
            Trace.Flush();
        }
    }
}
