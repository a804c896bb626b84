// Stand-in for the game's crafting station (not the real game code): a workbench that opens the crafting screen, sets a build range and counts its extensions.
using System.Collections.Generic;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_buildRange = 20f;
    public bool m_canRepair = true;
    public bool m_upgrader;
    public CircleProjector m_areaMarkerCircle;
    public List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    protected void Awake()
    {
        m_allStations.Add(this);
    }

    protected void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat)
        {
            return false;
        }
        Player player = user as Player;
        if (player == null || InventoryGui.instance == null)
        {
            return false;
        }
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return true;
    }

    public float GetStationBuildRange()
    {
        return m_buildRange;
    }

    public List<StationExtension> GetExtensions()
    {
        m_attachedExtensions.Clear();
        foreach (StationExtension extension in StationExtension.m_allExtensions)
        {
            if (extension != null && extension.m_craftingStation != null && extension.m_craftingStation.m_name == m_name
                && Vector3.Distance(extension.transform.position, transform.position) <= extension.m_maxStationDistance)
            {
                m_attachedExtensions.Add(extension);
            }
        }
        return m_attachedExtensions;
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.GetStationBuildRange())
            {
                return station;
            }
        }
        return null;
    }
}
