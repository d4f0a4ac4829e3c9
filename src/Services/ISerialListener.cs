using System;

namespace PowerPulseWin.Services
{
    /// <summary>
    /// デバイスからの接続・データ受信イベントを受け取るリスナーインターフェース
    /// Interface for listening to device connection and data reception events
    /// </summary>
    public interface ISerialListener
    {
        /// <summary>
        /// デバイスとの接続が確立したときに呼ばれる
        /// Called when a connection to the device is established
        /// </summary>
        void OnSerialConnect();

        /// <summary>
        /// デバイスとの接続に失敗したときに呼ばれる
        /// Called when a connection to the device fails
        /// </summary>
        /// <param name="e">接続エラーの例外情報</param>
        void OnSerialConnectError(Exception e);

        /// <summary>
        /// デバイスからデータを受信したときに呼ばれる
        /// Called when data is received from the device
        /// </summary>
        /// <param name="data">受信したバイト配列データ</param>
        void OnSerialRead(byte[] data);

        /// <summary>
        /// 通信中にI/Oエラーが発生したときに呼ばれる
        /// Called when an I/O error occurs during communication
        /// </summary>
        /// <param name="e">I/Oエラーの例外情報</param>
        void OnSerialIoError(Exception e);
    }
}
