/*
 * Abstract base whose single async LoadCheques is overridden by the adapters that
 * OfdAdapterFactory returns.
 */
using System.Threading.Tasks;

namespace Correction.Ofd
{
    public abstract class BaseOfdAdapter
    {
        public abstract Task LoadCheques();
    }
}
