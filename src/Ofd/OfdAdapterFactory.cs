/*
 * Chooses the OFD adapter from a configured name, comparing case-insensitively under the invariant
 * culture, and returns a new instance on each call.
 */
using System;
using Correction.Kontur;
using Correction.PlatformaOfd;

namespace Correction.Ofd
{
    public class OfdAdapterFactory
    {
        /// <summary>
        /// For example "KonturOFD" yields a KonturOfdAdapter; any other name than the three listed
        /// throws InvalidOperationException, and a null name fails on the first Equals call.
        /// </summary>
        public static BaseOfdAdapter Create(string ofd)
        {
            if (ofd.Equals("taxcom", StringComparison.InvariantCultureIgnoreCase))
            {
                return new TaxcomAdapter();
            }
            else if (ofd.Equals("platformaofd", StringComparison.InvariantCultureIgnoreCase))
            {
                return new PlatformaOfdAdapter();
            }
            else if (ofd.Equals("konturofd", StringComparison.InvariantCultureIgnoreCase))
            {
                return new KonturOfdAdapter();
            }
            else
            {
                throw new InvalidOperationException("Ofd not supported: " + ofd);
            }
        }
    }
}
