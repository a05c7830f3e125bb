/*
 * Both computer-name members return Environment.MachineName, this machine's NetBIOS name, so they
 * always agree.
 */
using System;

namespace SE_ESM_ServicedCOM
{
    public partial class GaltaLia
    {
        public virtual string GetComputerNameW()
        {
            return Environment.MachineName;
        }

        public virtual string GetComputerNameA()
        {
            return Environment.MachineName;
        }
    }
}
