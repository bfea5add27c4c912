/*
 * Adapts a non-generic enumerable into a typed sequence by casting each element to INetwork and
 * wrapping it in a new Network as enumeration proceeds.
 */
using System.Collections;
using System.Collections.Generic;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    /// <summary>
    /// Wraps an enumerable of network objects as <see cref="Network"/> items.
    /// </summary>
    internal class NetworkCollection : IEnumerable<Network>
    {
        #region Private fields

        private IEnumerable networkEnumerable;

        #endregion

        #region Constructors

        internal NetworkCollection(IEnumerable networkEnumerable)
        {
            // Only the reference is stored, so every enumeration walks the source again and yields
            // fresh Network wrappers.
            this.networkEnumerable = networkEnumerable;
        }

        #endregion

        #region Public methods

        public IEnumerator<Network> GetEnumerator()
        {
            // The foreach casts each element to INetwork, so an element of any other type throws
            // InvalidCastException during iteration.
            foreach (INetwork network in networkEnumerable)
            {
                yield return new Network(network);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            foreach (INetwork network in networkEnumerable)
            {
                yield return new Network(network);
            }
        }

        #endregion
    }
}
