// Stand-in for the game (assembly_valheim): Player, the humanoid a person plays (stamina, skills, jump, emotes, moving).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimStandIn;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    // Host control: the direction to walk in (world space, length up to 1); zero stands still.
    public Vector3 m_moveDir;
    public float m_maxStamina = 100f;
    public float m_stamina = 100f;
    // Stamina per second, regained once no stamina was used for a second.
    public float m_staminaRegen = 6f;
    // The upward speed of a jump, m/s.
    public float m_jumpForce = 8f;
    public float m_jumpStamina = 10f;

    private readonly Skills m_skills = new Skills();
    private float m_staminaWait;
    private string m_emote = "";
    private float m_emoteLeft;
    private bool m_queuedAttack, m_queuedSecondary, m_queuedJump;

    protected override void OnCharacterAwake()
    {
        m_faction = Faction.Players;
        if (!s_players.Contains(this)) s_players.Add(this);
    }

    protected override void OnCharacterStart()
    {
        if (GetComponent<VisEquipment>() == null) gameObject.AddComponent<VisEquipment>();
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(p => p == null);
        return s_players;
    }

    // This player's id: the peer that owns its ZDO (the local peer when it has none).
    public long GetPlayerID()
    {
        ZNetView view = GetComponent<ZNetView>();
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return zdo != null ? zdo.GetOwner() : Net.LocalPeerID;
    }

    public string GetPlayerName() { return string.IsNullOrEmpty(m_name) ? "Player" : Say.Loc(m_name); }

    // Called once the local player has spawned into the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_localPlayer = this;
        Say.Line("[Game] " + GetPlayerName() + " spawned at " + Say.V(transform.position));
    }

    public override Vector3 GetMoveDir() { return m_moveDir; }

    public float GetStamina() { return m_stamina; }

    public override bool HaveStamina(float amount = 0f) { return m_stamina >= amount; }

    public override void UseStamina(float amount)
    {
        if (amount <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - amount);
        m_staminaWait = 1f;
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_skills.RaiseSkill(skill, value); }

    public override float GetRandomSkillFactor(Skills.SkillType skill) { return m_skills.GetRandomSkillFactor(skill); }

    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (IsDead() || InAttack() || string.IsNullOrEmpty(emote)) return false;
        m_emote = emote;
        m_emoteLeft = oneshot ? 2f : float.PositiveInfinity;
        if (m_zanim != null) m_zanim.SetTrigger("emote_" + emote);
        Say.Line("[Emote] " + GetPlayerName() + " starts emote " + emote);
        return true;
    }

    public bool InEmote() { return m_emote.Length > 0; }

    public void StopEmote()
    {
        if (m_emote.Length == 0) return;
        Say.Line("[Emote] " + GetPlayerName() + " stops emote " + m_emote);
        m_emote = "";
    }

    // Host controls in one call: the move direction and block are kept; attack, secondary attack
    // and jump are done once, in the next Update.
    public void SetControls(Vector3 movedir, bool attack, bool secondaryAttack, bool block, bool jump)
    {
        m_moveDir = movedir;
        m_blocking = block;
        m_queuedAttack |= attack;
        m_queuedSecondary |= secondaryAttack;
        m_queuedJump |= jump;
    }

    private void PlayerAttackInput(float dt)
    {
        bool attack = m_queuedAttack, secondary = m_queuedSecondary;
        m_queuedAttack = m_queuedSecondary = false;
        if (secondary) StartAttack(null, true);
        else if (attack) StartAttack(null, false);
    }

    protected override void OnCharacterUpdate(float dt)
    {
        base.OnCharacterUpdate(dt);
        if (IsDead()) { m_moveDir = Vector3.zero; return; }
        if (this == m_localPlayer) PlayerAttackInput(dt);

        // A jump: on "Jump" (or a queued jump) while on the ground, an upward push.
        bool jump = m_queuedJump || (this == m_localPlayer && ZInput.GetButtonDown("Jump"));
        m_queuedJump = false;
        if (jump && IsOnGround() && m_body != null)
        {
            Vector3 v = m_body.velocity;
            v.y = m_jumpForce;
            m_body.velocity = v;
            UseStamina(m_jumpStamina);
            RaiseSkill(Skills.SkillType.Jump, 0.1f);
            Say.Line("[Game] " + GetPlayerName() + " jumps");
        }

        if (m_staminaWait > 0f) m_staminaWait -= dt;
        else m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);

        if (m_emote.Length > 0)
        {
            m_emoteLeft -= dt;
            if (m_emoteLeft <= 0f || InAttack() || m_moveDir.sqrMagnitude > 0.01f) StopEmote();
        }
    }
}
