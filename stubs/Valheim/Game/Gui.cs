// Stand-in for the game (assembly_valheim): input, camera, animation sync, messages, localization and the (closed) menus.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using ValheimStandIn;

public static class ZInput
{
    // "Jump" is the Space key; the pad's "JoyJump" is never down.
    public static bool GetButtonDown(string name)
    {
        if (name == "Jump") return Input.GetKeyDown(KeyCode.Space);
        return false;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name)
    {
        Say.Line("[Anim] trigger " + name);
        Animator animator = GetComponentInChildren<Animator>();
        if (animator != null) animator.SetTrigger(name);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        Say.Line("[Camera] shake at " + Say.V(point) + " range " + Say.F(range) + " strength " + Say.F(strength));
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() { return false; }
}

public class Console : MonoBehaviour
{
    public static bool IsVisible() { return false; }
}

public class Menu : MonoBehaviour
{
    public static bool IsVisible() { return false; }
}

public class InventoryGui : MonoBehaviour
{
    public static bool IsVisible() { return false; }
}

public class TextInput : MonoBehaviour
{
    public static bool IsVisible() { return false; }
}

public class Minimap : MonoBehaviour
{
    public static bool IsOpen() { return false; }
}

public class StoreGui : MonoBehaviour
{
    public static bool IsVisible() { return false; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class BaseAI : MonoBehaviour
{
    // Enemies: different factions, neither of them tamed.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        return a.m_faction != b.m_faction && !a.m_tamed && !b.m_tamed;
    }
}

// The words of the game's texts: "$token" replaced by its word.
public class Localization
{
    private static readonly Localization s_instance = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance { get { return s_instance; } }

    // Adds or replaces a word; the key may be given with or without its "$".
    public void AddWord(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) return;
        m_words[key.TrimStart('$')] = value ?? "";
    }

    // Replaces each known $token (letters, digits and '_') in the text; unknown tokens stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        StringBuilder sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$') { sb.Append(text[i++]); continue; }
            int j = i + 1;
            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
            string word;
            if (j > i + 1 && m_words.TryGetValue(text.Substring(i + 1, j - i - 1), out word)) sb.Append(word);
            else sb.Append(text, i, j - i);
            i = j;
        }
        return sb.ToString();
    }
}
