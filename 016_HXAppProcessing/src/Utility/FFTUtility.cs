/*
 * Provides small helpers for reordering FFT output: a rotation of a list, and a half-length shift
 * built on it that moves the second half of the sequence in front of the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HXApp.Processing.Utility
{
    internal static class FFTUtility
    {
        /// <summary>
        /// Rotates left so that data[transponseIndex] becomes the first element: [a,b,c,d] with
        /// index 1 gives [b,c,d,a]. An empty list fails the range check and throws.
        /// </summary>
        internal static IList<T> Transpose<T>(IReadOnlyList<T> data, int transponseIndex)
        {
            if(data == null)
            {
                throw new ArgumentException("Data is null.", "data");
            }
            if(transponseIndex < 0 || transponseIndex > (data.Count - 1))
            {
                throw new ArgumentException("Transpose index invalid.", "transponseIndex");
            }
            return data.Skip(transponseIndex).Take(data.Count - transponseIndex).Concat(data.Take(transponseIndex)).ToList();
        }
        /// <summary>
        /// Will perform half-shift only... does not add indices to inverse fft
        /// </summary>
        /// <param name="fft"></param>
        /// <returns></returns>
        internal static Complex[] HalfShiftFFT(IReadOnlyList<Complex> fft)
        {
            if (fft == null)
            {
                throw new ArgumentException("Cannot perform shift on null fft.");
            }
            // If length is odd... add another to the end
            Complex[] fftlist;
            // Odd lengths are padded with one zero so the half-shift splits evenly: 5 points
            // become 6 and are rotated by 3.
            if (fft.Count % 2 != 0)
            {
                fftlist = new Complex[fft.Count + 1];
                for(int i = 0; i < fft.Count; i++)
                {
                    fftlist[i] = fft[i];
                }
                fftlist[fft.Count] = new Complex(0.0, 0.0);
            }
            else
            {
                fftlist = fft as Complex[] ?? fft.ToArray();
            }
            return Transpose<Complex>(fftlist, fftlist.Length/2).ToArray();
        }
    }
}
