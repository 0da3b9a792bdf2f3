/*
 * Partial part of RangeStore: exposes its property kinds and passes the MultiMode flag through to
 * every inner single-property store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lormevia.Common.Logging;

namespace IxnoLor.PropStore
{
    internal partial class RangeStore : MultiPropStore<FastRange, ISheetContext>
    {
        #region Properties

        public IReadOnlyList<RangeProp> PropTypes => Array.AsReadOnly(_props);

        public bool MultiMode
        {
            // The getter reports only the first inner store's flag. After the setter runs, all
            // inner stores hold the same value.
            get => (_stores.First() as RangeSinglePropStore).MultiMode;
            set
            {
                foreach (var store in _stores)
                {
                    (store as RangeSinglePropStore).MultiMode = value;
                }
            }
        }

        #endregion

        #region Fields

        private readonly RangeProp[] _props;

        #endregion
    }
}
