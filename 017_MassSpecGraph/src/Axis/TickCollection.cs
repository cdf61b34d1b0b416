/*
 * Keeps tick values and works out on demand how many fractional digits they need. The cached count
 * is marked stale by an insert, removal or clear and recomputed on the next read.
 */
using System;
using System.Collections.ObjectModel;

namespace MassSpecGraph.Axis
{
    internal class TickCollection : Collection<double>
    {
        /// <summary>
        /// Set by InsertItem, RemoveItem and ClearItems, and cleared once UpdateDecimalPlaces runs.
        /// </summary>
        private bool decimalPlacesNeedUpdating;
        private int decimalPlaces;

        public int DecimalPlaces
        {
            get
            {
                if (decimalPlacesNeedUpdating)
                {
                    UpdateDecimalPlaces();
                }

                return decimalPlaces;
            }
        }

        protected override void InsertItem(int index, double item)
        {
            base.InsertItem(index, item);
            decimalPlacesNeedUpdating = true;
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            decimalPlacesNeedUpdating = true;
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            decimalPlacesNeedUpdating = true;
        }

        /// <summary>
        /// Looks only at the first two ticks and takes the larger fractional digit count, negated.
        /// A leading exact zero is skipped, so 0 and 0.25 give -2, and 1.5 and 1.75 also give -2.
        /// Fewer than two ticks give 0.
        /// </summary>
        private void UpdateDecimalPlaces()
        {
            if (Count > 1)
            {
                if (Items[0] == 0)
                {
                    decimalPlaces = -Calculator.GetDecimalPlaces(Items[1]);
                }
                else
                {
                    decimalPlaces = -Math.Max(Calculator.GetDecimalPlaces(Items[0]), Calculator.GetDecimalPlaces(Items[1]));
                }
            }
            else
            {
                decimalPlaces = 0;
            }

            decimalPlacesNeedUpdating = false;
        }
    }
}
