// Stand-in for the game (assembly_valheim): VisEquipment, the models of a humanoid's equipment on its body.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimStandIn;

/// <summary>
/// Shows a humanoid's hand, back, helmet and armour items as attached copies of their prefabs. Each
/// LateUpdate, the ZDO's owner (or a character without a ZDO) takes the item hashes from its
/// Humanoid and writes them to the ZDO, others read them from it, and only the slots whose hash
/// changed are rebuilt. Unlike the game's VisEquipment, this stub makes missing joints itself,
/// ignores the item variant, and hangs chest, leg and shoulder items as one copy under the body
/// rather than binding skinned meshes to its bones.
/// </summary>
public class VisEquipment : MonoBehaviour
{
    // Joints the items hang on (made under the character when not set).
    public Transform m_rightHand;
    public Transform m_leftHand;
    public Transform m_backShield;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_helmet;
    public SkinnedMeshRenderer m_bodyModel;

    // What is shown: the item prefab names' stable hashes (0 = empty) and the attached copies.
    private int m_currentRightItemHash;
    private GameObject m_rightItemInstance;
    private int m_currentLeftItemHash;
    private GameObject m_leftItemInstance;
    private int m_currentRightBackItemHash;
    private GameObject m_rightBackItemInstance;
    private int m_currentLeftBackItemHash;
    private GameObject m_leftBackItemInstance;
    private int m_currentHelmetItemHash;
    private GameObject m_helmetItemInstance;
    private int m_currentChestItemHash;
    private List<GameObject> m_chestItemInstances;
    private int m_currentLegItemHash;
    private List<GameObject> m_legItemInstances;
    private int m_currentShoulderItemHash;
    private List<GameObject> m_shoulderItemInstances;

    // The equipment is shared through the ZDO: its owner writes these keys, the others read them.
    private static readonly string[] Keys =
        { "RightItem", "LeftItem", "RightBackItem", "LeftBackItem", "HelmetItem", "ChestItem", "LegItem", "ShoulderItem" };

    private readonly int[] m_hashes = new int[8];

    private void LateUpdate()
    {
        EnsureJoints();
        ZNetView view = GetComponent<ZNetView>();
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null || zdo.IsOwner())
        {
            Humanoid h = GetComponent<Humanoid>();
            if (h == null) return;
            m_hashes[0] = Say.Hash(h.m_rightItem);
            m_hashes[1] = Say.Hash(h.m_leftItem);
            m_hashes[2] = Say.Hash(h.m_hiddenRightItem);
            m_hashes[3] = Say.Hash(h.m_hiddenLeftItem);
            m_hashes[4] = Say.Hash(h.m_helmetItem);
            m_hashes[5] = Say.Hash(h.m_chestItem);
            m_hashes[6] = Say.Hash(h.m_legItem);
            m_hashes[7] = Say.Hash(h.m_shoulderItem);
            if (zdo != null)
                for (int i = 0; i < Keys.Length; i++) zdo.Set(Keys[i], m_hashes[i]);
        }
        else
        {
            for (int i = 0; i < Keys.Length; i++) m_hashes[i] = zdo.GetInt(Keys[i], 0);
        }

        SetOne(ref m_currentRightItemHash, ref m_rightItemInstance, m_hashes[0], m_rightHand);
        SetOne(ref m_currentLeftItemHash, ref m_leftItemInstance, m_hashes[1], m_leftHand);
        SetOne(ref m_currentRightBackItemHash, ref m_rightBackItemInstance, m_hashes[2], BackJoint(m_hashes[2]));
        SetOne(ref m_currentLeftBackItemHash, ref m_leftBackItemInstance, m_hashes[3], BackJoint(m_hashes[3]));
        SetOne(ref m_currentHelmetItemHash, ref m_helmetItemInstance, m_hashes[4], m_helmet);
        Transform skin = m_bodyModel != null ? m_bodyModel.transform : transform;
        SetMany(ref m_currentChestItemHash, ref m_chestItemInstances, m_hashes[5], skin);
        SetMany(ref m_currentLegItemHash, ref m_legItemInstances, m_hashes[6], skin);
        SetMany(ref m_currentShoulderItemHash, ref m_shoulderItemInstances, m_hashes[7], skin);
    }

    private void SetOne(ref int current, ref GameObject instance, int hash, Transform joint)
    {
        if (hash == current) return;
        if (instance != null) Destroy(instance);
        instance = null;
        current = hash;
        if (hash != 0) instance = AttachItem(hash, 0, joint, joint == m_rightHand || joint == m_leftHand);
    }

    private void SetMany(ref int current, ref List<GameObject> instances, int hash, Transform joint)
    {
        if (hash == current) return;
        if (instances != null)
            foreach (GameObject go in instances)
                if (go != null) Destroy(go);
        instances = null;
        current = hash;
        if (hash == 0) return;
        GameObject made = AttachItem(hash, 0, joint, true);
        if (made != null) instances = new List<GameObject> { made };
    }

    // Shields go on the shield joint of the back, two-handed weapons on their own, other items on
    // the melee joint.
    private Transform BackJoint(int hash)
    {
        GameObject prefab = ObjectDB.instance != null && hash != 0 ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return m_backShield;
        if (drop != null && drop.m_itemData.IsTwoHanded()) return m_backTwohandedMelee;
        return m_backMelee;
    }

    // Places a copy of the item prefab's "attach" child under the joint and returns it: on a back
    // joint "attach_back" when the prefab has one, on the body "attach_skin" when it has one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null || joint == null) return null;
        Transform source = null;
        bool back = joint == m_backShield || joint == m_backMelee || joint == m_backTwohandedMelee;
        bool skin = joint == transform || (m_bodyModel != null && joint == m_bodyModel.transform);
        if (back) source = prefab.transform.Find("attach_back");
        if (skin) source = prefab.transform.Find("attach_skin");
        if (source == null) source = prefab.transform.Find("attach");
        if (source == null) return null;
        GameObject go = Instantiate(source.gameObject, joint);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        Transform equiped = go.transform.Find("equiped");
        if (equiped != null && !enableEquipEffects) equiped.gameObject.SetActive(false);
        if (!go.activeSelf) go.SetActive(true);
        return go;
    }

    private void EnsureJoints()
    {
        if (m_rightHand == null) m_rightHand = Joint("RightHand", new Vector3(0.35f, 1.0f, 0.25f), 0f);
        if (m_leftHand == null) m_leftHand = Joint("LeftHand", new Vector3(-0.35f, 1.0f, 0.25f), 0f);
        if (m_backShield == null) m_backShield = Joint("BackShield", new Vector3(0f, 1.2f, -0.3f), 180f);
        if (m_backMelee == null) m_backMelee = Joint("BackMelee", new Vector3(0.15f, 1.3f, -0.3f), 180f);
        if (m_backTwohandedMelee == null) m_backTwohandedMelee = Joint("BackTwohandedMelee", new Vector3(-0.15f, 1.3f, -0.3f), 180f);
        if (m_helmet == null) m_helmet = Joint("Helmet", new Vector3(0f, 1.7f, 0f), 0f);
    }

    private Transform Joint(string name, Vector3 local, float yaw)
    {
        Transform t = Say.FindDeep(transform, name);
        if (t != null) return t;
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = local;
        go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        return go.transform;
    }
}
