// Stand-in for the game (assembly_valheim): world objects (Aoe, Projectile, Destructible, TreeBase, TreeLog, MineRock, MineRock5).
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimStandIn;

// An area of effect that would damage what is in it (the stand-in deals none).
public class Aoe : MonoBehaviour { }

public class Projectile : MonoBehaviour
{
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_spawnOnHitEffects = new EffectList();
    public GameObject m_spawnOnHit;
}

internal static class WorldHit
{
    internal static void Print(Component target, HitData hit)
    {
        if (hit == null) return;
        Character attacker = hit.GetAttacker();
        Say.Line("[Game] " + target.gameObject.name + " took " + Say.F(hit.GetTotalDamage()) + " damage (" + hit.m_damage +
                 ")" + (attacker != null ? " from " + attacker.DisplayName() : ""));
    }
}

/// <summary>
/// In this stub, Damage here and on TreeBase, TreeLog, MineRock and MineRock5 only prints the hit,
/// while the game's objects lose health and can break or fall.
/// </summary>
public class Destructible : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { WorldHit.Print(this, hit); }
}

public class TreeBase : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { WorldHit.Print(this, hit); }
}

public class TreeLog : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { WorldHit.Print(this, hit); }
}

public class MineRock : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { WorldHit.Print(this, hit); }
}

public class MineRock5 : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { WorldHit.Print(this, hit); }
}
