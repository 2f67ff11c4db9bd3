namespace BrinoRex.Blazor.Components;

/// <summary>
/// 对话框结果
/// </summary>
public class DialogResult
{
    /// <summary>
    /// 返回数据
    /// </summary>
    public object Data { get; set; }

    /// <summary>
    /// 是否取消
    /// </summary>
    public bool Cancelled => Data is null;
}
