using System.Drawing;

namespace LivenessDetection.WindowsSDK
{
    /// <summary>
    /// 活体检测事件处理函数
    /// </summary>
    /// <param name="liveevent">返回事件的枚举值</param>
    /// <param name="result">返回结果</param>
    public delegate void LivenessEventHandler(int liveevent, ref Liveness_Detect_Result result);

    /// <summary>
    /// 返回码错误玩法时会调用的函数
    /// </summary>
    /// <param name="strError">错误描述string</param>
    public delegate void ErrorCallback(string strError);


    /// <summary>
    /// 摄像头发生错误时会调用的函数
    /// </summary>
    public delegate void CameraError();

    /// <summary>
    /// 外部传入图片视频流函数
    /// </summary>
    /// <param name="buffer">视频流的数组指针</param>
    /// <param name="length">视频流的长度指针</param>
    /// <param name="nWidth">视频流的图像宽高</param>
    /// <param name="nHeight">视频流的图像高度</param>
    /// <param name="nDepth">视频流的图像深度</param>
    public delegate bool GetImageData(ref byte[] buffer, ref int length, ref int nWidth, ref int nHeight, ref int nDepth);

    /// <summary>
    /// 当前动作改变函数
    /// </summary>
    /// <param name="nActionType">新动作的ID</param>
    public delegate void UpdateActionChange(int nActionType);

    /// <summary>
    /// 会话状态改变函数
    /// </summary>
    /// <param name="result">检测结果</param>
    public delegate void UpdateSessionStatus(ref Liveness_Detect_Result result);

    /// <summary>
    /// 获取摄像头图片函数
    /// </summary>
    /// <param name="bmp">摄像头图片的Bitmap结构体格式</param>
    public delegate void UpdateCameraFrame(Bitmap bmp);

    /// <summary>
    /// sdk中的倒计时剩余时间变化
    /// </summary>
    /// <param name="nTime">剩余时间毫秒</param>
    public delegate void UpdateTimeChange(int nTime);
}
