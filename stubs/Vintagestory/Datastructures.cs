// Stand-in for the game's Vintagestory.API.Datastructures: a tree of values kept by key.
namespace Vintagestory.API.Datastructures;

public interface ITreeAttribute
{
    float GetFloat(string key, float defaultValue = 0);
    void SetFloat(string key, float value);
    bool GetBool(string key, bool defaultValue = false);
    void SetBool(string key, bool value);
}

public class TreeAttribute : ITreeAttribute
{
    private readonly Dictionary<string, object> values = new();

    private T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out var value) && value is T t ? t : defaultValue;
    public float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
    public void SetFloat(string key, float value) => values[key] = value;
    public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
    public void SetBool(string key, bool value) => values[key] = value;
}
