/*
 * Wraps a pointer to native Data and releases it by calling NativeModule.FreeData and then
 * NativeModule.@delete. Dispose(true) does this and then clears the pointer; cll frees the same
 * way but leaves the pointer set. round builds a power-of-ten scale and rounds to the nearest
 * step, with halves going away from zero.
 */
using System;

namespace EMass
{
	public class EMass : IDisposable
	{
		private int digits;
		private double limit;
		/// <summary>
		/// Native memory owned by this object; null means there is nothing to free.
		/// </summary>
		private unsafe Data* data;

		private unsafe void cll()
		{
			Data* s = data;
			if (s != null) {
				NativeModule.FreeData(s);
				NativeModule.@delete((void*)s);
			}
		}

		// Rounds x to prec decimal places
		private double round(double x, int prec) {
			double scale = 1.0;
			int p = prec;
			int done = 0;
			if (p > 0) {
				done = 0;
				if (p >= 8) {
					// Multiplies in blocks of eight powers of ten: p=19 gives (11>>3)+1=2 blocks,
					// done=16, then three single steps, so scale is 1e19.
					uint blocks = (uint)((p - 8 >> 3) + 1);
					done = (int)blocks << 3;
					do {
						scale = scale * 10.0 * 10.0 * 10.0 * 10.0 * 10.0 * 10.0 * 10.0 * 10.0;
						blocks += unchecked((uint)-1);
					} while (blocks > 0);
				}
				if (done < p) {
					int rest = p - done;
					do {
						scale *= 10.0;
						rest += -1;
					} while ((uint)rest > 0);
				}
			}
			else {
				if (p < 0) {
					int q = -p;
					done = 0;
					if (q >= 8) {
						uint blocks = (uint)((q - 8 >> 3) + 1);
						done = (int)blocks << 3;
						do {
							scale = scale / 10.0 / 10.0 / 10.0 / 10.0 / 10.0 / 10.0 / 10.0 / 10.0;
							blocks += unchecked((uint)-1);
						} while (blocks > 0);
					}
					if (done < q) {
						int rest = q - done;
						do {
							scale /= 10.0;
							rest += -1;
						} while ((uint)rest > 0);
					}
				}
			}

			// Halves round away from zero: 1.25 at prec 1 gives floor(12.5+0.5)=13, so 1.3, and
			// -1.25 gives -1.3.
			if (x > 0.0) {
				x = Math.Floor(scale * x + 0.5) / scale;
			}
			else {
				if (x < 0.0) {
					x = Math.Ceiling(scale * x - 0.5) / scale;
				}
			}
			// Turns a negative-zero result such as ceiling(-0.4)/10 into positive zero, because
			// -0.0 == 0.0 is true.
			if (x == 0.0) {
				x = 0.0;
			}
			return x;
		}

		protected virtual unsafe void Dispose(bool disposing)
		{
			if (disposing)
			{
				Data* s = data;
				if (s != null) {
					NativeModule.FreeData(s);
					NativeModule.@delete((void*)s);
					// Clearing the pointer makes a second Dispose call skip the free.
					data = null;
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// take this object off the finalization queue to prevent finalization code for this object
			// from executing a second time
			GC.SuppressFinalize(this);
		}
	}
}
