// Plain stand-in for the SGX platform's factor manager, which can't be had here.
using System;

namespace BCAXInterface
{
    public class FactorManager : IDisposable
    {
        public SgxProvider GetDefaultSgxProvider()
        {
            return new SgxProvider();
        }

        public void Dispose()
        {
        }
    }
}
