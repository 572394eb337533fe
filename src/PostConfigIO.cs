using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CalneDex;

public static class PostConfigIO
{
    public static PostConfig LoadJson(string path)
    {
        // A missing file is not an error; callers get default settings instead.
        if (!File.Exists(path)) return new PostConfig();
        var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
        // Vector3 keeps X/Y/Z in fields, so fields are read and written, or the rotary axis
        // points and directions come back as zero.
        var cfg = JsonSerializer.Deserialize<PostConfig>(json, new JsonSerializerOptions { IncludeFields = true });
        // A JSON literal null deserializes to null, so fall back to defaults rather than returning
        // null.
        return cfg ?? new PostConfig();
    }

    public static void SaveJson(PostConfig cfg, string path)
    {
        // 使用 UTF-8 编码保存，缩进格式输出
        var opts = new JsonSerializerOptions {
            WriteIndented = true,
            IncludeFields = true,
        };
        var json = JsonSerializer.Serialize(cfg, opts);
        File.WriteAllText(path, json, System.Text.Encoding.UTF8);
    }
}
