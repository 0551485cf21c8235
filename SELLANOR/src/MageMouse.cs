/// <summary>
/// Values start at 1, so default(PowerState), which is 0, matches no member.
/// </summary>
public enum PowerState
{
    pw_suspend = 1, //5: PBT_APMSUSPEND -Windows is suspending.
    pw_resume = 2, //7: PBT_APMRESUMESUSPEND  - Operation is resuming from a low-power state because of a user action, for example, pressing a key on the keyboard.
    pw_shutdown = 3,
    pw_lockScreen = 4,
    pw_unlockScreen = 5,
};
public enum VideoScaleMode
{
    Fit,            // 等比例縮放 + padding（不破壞畫質）
    FitNoUpscale,   // 等比例縮放 + padding，但來源較小時不放大（避免模糊/塊狀感）
    FillCrop,       // 等比例「裁切填滿」（fill 設備邏輯 LCD 通常用這個才不會拉伸變形）
}

/// <summary>
/// Each value equals the number of 90-degree steps.
/// </summary>
public enum RotateDir
{
    DirNormal = 0,//0 Normal
    Dir90Deg = 1,//90 degree
    Dir180Deg = 2,//180 degree
    Dir270Deg = 3,//270 degree
}
