/*
 * A saved application entry: display name and executable path.
 */
namespace HIFT
{
    // 设置中保存的应用：名称和可执行文件路径
    public class AppInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
