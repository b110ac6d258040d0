/*
 * Pairs a public on/off flag with a StringBuilder for collecting text.
 */
using System.Text;

namespace Utility
{
    internal class AsynchronousRead
    {
        public bool enabled;
        public StringBuilder output = new StringBuilder();
    }
}
