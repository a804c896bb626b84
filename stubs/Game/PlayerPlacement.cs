// Stand-in for the game's player building (not the real game code): the placement ghost that follows the aim, placing, repairing and removing pieces.
using UnityEngine;

public partial class Player
{
    /// <summary>
    /// While a piece table is set, UpdatePlacement turns a left click into TryPlacePiece and a
    /// right click into RemovePiece, then refreshes the hovered piece and the ghost; without a
    /// table it only hides the ghost. PieceRayTest serves both the ghost and the hover: it casts
    /// from the game camera, or from the eye when there is no camera, and accepts only hits within
    /// m_maxPlaceDistance of the eye. SetupPlacementGhost must run again whenever the table or its
    /// selection changes; it instantiates with ZNetView initialization forced off and restores the
    /// flag afterwards. TryPlacePiece refreshes the ghost first so that m_placementStatus matches
    /// the current aim, then checks requirements, places a copy at the ghost's pose and takes
    /// resources, stamina and tool durability. Only Valid and Invalid are ever set as status here.
    /// </summary>
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public bool m_noPlacementCost;
    public float m_maxPlaceDistance = 5f;
    public float m_placeRotationDegrees = 22.5f;
    public int m_placeRotation;
    public int m_placeRayMask = -1;
    public Piece m_hoveringPiece;
    public WearNTear m_hoveringWearNTear;

    public bool InPlaceMode()
    {
        return m_buildPieces != null;
    }

    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        SetupPlacementGhost();
    }

    public Piece GetSelectedPiece()
    {
        return m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    }

    public Piece GetHoveringPiece()
    {
        return InPlaceMode() ? m_hoveringPiece : null;
    }

    public bool NoCostCheat()
    {
        return m_noPlacementCost;
    }

    public float GetBuildStamina()
    {
        return m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;
    }

    public float GetPlaceDurability(ItemDrop.ItemData tool)
    {
        return tool.m_shared.m_durabilityDrain;
    }

    /// <summary>Left click places the selected piece, right click removes the hovered one; the ghost follows the aim.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            if (m_placementGhost != null)
            {
                m_placementGhost.SetActive(false);
            }
            return;
        }
        if (takeInput)
        {
            if (Input.GetMouseButtonDown(0))
            {
                Piece selected = GetSelectedPiece();
                if (selected != null)
                {
                    TryPlacePiece(selected);
                }
            }
            else if (Input.GetMouseButtonDown(1))
            {
                RemovePiece();
            }
        }
        UpdateWearNTearHover();
        UpdatePlacementGhost(false);
    }

    /// <summary>Replaces the ghost with an inert copy of the selected piece.</summary>
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null)
        {
            Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        GameObject prefab = m_buildPieces != null ? m_buildPieces.GetSelectedPrefab() : null;
        if (prefab == null)
        {
            return;
        }
        bool oldInit = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Object.Instantiate(prefab);
        }
        finally
        {
            ZNetView.m_forceDisableInit = oldInit;
        }
        m_placementGhost.name = prefab.name;
    }

    /// <summary>Moves the ghost to the point under the aim, turned by the placement rotation.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        Vector3 point;
        Vector3 normal;
        Piece piece;
        Heightmap heightmap;
        Collider waterSurface;
        bool water = false;
        if (PieceRayTest(out point, out normal, out piece, out heightmap, out waterSurface, water))
        {
            m_placementGhost.SetActive(true);
            Quaternion rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
            m_placementGhost.transform.position = point;
            m_placementGhost.transform.rotation = rotation;
            m_placementStatus = PlacementStatus.Valid;
        }
        else
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
        }
    }

    /// <summary>Casts along the camera's aim (the eye's without a camera); the hit counts within placement reach of the eye.</summary>
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        RaycastHit hit;
        Transform aim = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        if (m_eye != null && Physics.Raycast(aim.position, aim.forward, out hit, m_maxPlaceDistance + Vector3.Distance(aim.position, m_eye.position), m_placeRayMask)
            && hit.collider != null && Vector3.Distance(m_eye.position, hit.point) <= m_maxPlaceDistance)
        {
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            waterSurface = null;
            return true;
        }
        point = Vector3.zero;
        normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        return false;
    }

    public void UpdateWearNTearHover()
    {
        Vector3 point;
        Vector3 normal;
        Piece piece;
        Heightmap heightmap;
        Collider waterSurface;
        m_hoveringPiece = null;
        m_hoveringWearNTear = null;
        if (PieceRayTest(out point, out normal, out piece, out heightmap, out waterSurface, false) && piece != null)
        {
            m_hoveringPiece = piece;
            m_hoveringWearNTear = piece.GetComponent<WearNTear>();
        }
    }

    /// <summary>Places the selected piece at the ghost when the spot is valid and the player has what it costs.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        bool free = NoCostCheat();
        if (!free && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, free);
        if (!free)
        {
            ConsumeResources(piece.m_resources, 0, -1, 1);
        }
        UseStamina(GetBuildStamina());
        if (m_rightItem != null && m_rightItem.m_shared.m_useDurability)
        {
            m_rightItem.m_durability -= GetPlaceDurability(m_rightItem);
        }
        return true;
    }

    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttach, bool free)
    {
        GameObject placed = Object.Instantiate(piece.gameObject, pos, rot);
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece != null)
        {
            placedPiece.SetCreator(GetPlayerID());
        }
    }

    public bool CheckCanRemovePiece(Piece piece)
    {
        if (!m_noPlacementCost && piece.m_craftingStation != null
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        return true;
    }

    public bool RemovePiece()
    {
        Piece piece = GetHoveringPiece();
        if (piece == null || !piece.m_canBeRemoved || !CheckCanRemovePiece(piece))
        {
            return false;
        }
        piece.DropResources();
        ZNetView nview = piece.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            nview.Destroy();
        }
        else
        {
            Object.Destroy(piece.gameObject);
        }
        return true;
    }

    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        Piece piece = GetHoveringPiece();
        if (piece == null || !CheckCanRemovePiece(piece))
        {
            return;
        }
        WearNTear wearNTear = piece.GetComponent<WearNTear>();
        if (wearNTear != null && wearNTear.Repair())
        {
            Message(MessageHud.MessageType.TopLeft, "$msg_repaired " + piece.m_name);
        }
    }

    /// <summary>Selects the hovered piece's kind in the build table.</summary>
    public void CopyPiece()
    {
        Piece piece = GetHoveringPiece();
        if (piece == null || m_buildPieces == null)
        {
            return;
        }
        for (int i = 0; i < m_buildPieces.m_pieces.Count; i++)
        {
            Piece candidate = m_buildPieces.m_pieces[i].GetComponent<Piece>();
            if (candidate != null && candidate.m_name == piece.m_name)
            {
                m_buildPieces.m_selectedPiece = i;
                SetupPlacementGhost();
                return;
            }
        }
    }

    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        PrivateZone,
        MoreSpace,
        NoTeleportArea,
        ExtensionMissingStation,
        WrongBiome,
        NeedCultivated,
        NeedDirt,
        NotInDungeon
    }
}
