using System.Runtime.InteropServices.ComTypes;

namespace Calvetix.TalleDex.DataReader.RawData
{
	/// <summary>
	/// TLM_ACQDATAクラスは計測データ格納クラスを定義している。
	/// </summary>
	internal abstract class TlmAcqData
	{
        /// <summary>
        /// どの測定モードのデータなのかを表す変数
        /// </summary>
        public abstract AcqMode AcqMode { get; }

		/// <summary>
		/// MRM以外のデータ数を返す。
		/// </summary>
		/// <returns>MRM以外のデータ数</returns>
		public abstract int SIMDataCount { get; }

        /// <summary>
        /// MS生データのLoad（LC型の方）
        /// </summary>
        public abstract ReaderResult LoadMSRawDataStream(
            IStream stream,
            ushort format_ver,
            uint dwSize, ulong liMove);

        /// <summary>
        /// 強度が飽和しているか
        /// </summary>
        /// <param name="nChannelIndex">チャンネル番号</param>
        /// <returns>有効か(bool)</returns>
        public abstract bool IsSaturateSIMDataIntensity(int nChannelIndex);


        /// <summary>
        /// 強度を格納している変数の値を取得
        /// </summary>
        /// <param name="bIncludeSaturateFlag">飽和しているかしていないかフラグ</param>
        /// <returns>強度データの総和</returns>
        public abstract uint GetSIMDataIntensity(int nChannelIndex, bool bIncludeSaturateFlag = true);
		
        /// <summary>
		/// SIM、MRM測定の質量を格納しているQ1の値を取得
		/// </summary>
		/// <param name="nChannelIndex">チャンネル番号</param>
		/// <returns>束縛質量</returns>
		public abstract uint GetSIMDataQ1Mz(int nChannelIndex);

		/// <summary>
        /// SIM、MRM測定の質量を格納しているQ3の値を取得
		/// </summary>
		/// <param name="nChannelIndex">チャンネル番号</param>
		/// <returns>束縛質量</returns>
		public abstract uint GetSIMDataQ3Mz(int nChannelIndex);
    }
}
