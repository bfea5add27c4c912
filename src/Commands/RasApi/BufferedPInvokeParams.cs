/*
 * Holds an address and a buffer size, both as native pointer-sized values.
 */
using BelvoVik.Tac.ClientServices.Core.Utils;
using System;

namespace BelvoVik.Tac.ClientServices.Core.Commands.RasApi
{
    internal class BufferedPInvokeParams 
    {
        public IntPtr Address
        { get; set; }


        public IntPtr BufferSize
        { get; set; }
    }
}
