using System.Collections.Generic;

namespace HIFT
{
    // 保存在 settings.xml 中的设置
    public class Settings
    {
        // 自动折叠时间（秒）
        public int AutoCollapseTime { get; set; } = 30;

        // 应用栏透明度
        public double Opacity { get; set; } = 1.0;

        // 开机启动
        public bool Startup { get; set; } = false;

        // 应用列表（默认应用由 LoadSettings 添加）
        public List<AppInfo> Applications { get; set; } = new List<AppInfo>();
    }
}
