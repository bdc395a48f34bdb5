namespace QuavaVex.QuantumConduit;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>Builds a planet keyed index over raw slots whose item, count, and landing or nearby planet are valid.</summary>
internal sealed class TrashIndex
{
    private sealed class Map
    {
        public readonly Dictionary<int, List<int>> Planets = new Dictionary<int, List<int>>();
        public readonly List<List<int>> Lists = new List<List<int>>();
    }

    private Map active = new Map();
    private Map building = new Map();
    private int index = 1;
    private int clear;

    /// <summary>Returns the completed slot list for a landing planet from the latest index generation.</summary>
    public List<int> ForPlanet(int planet)
    {
        List<int> list;
        return active.Planets.TryGetValue(planet, out list) ? list : null;
    }

    /// <summary>Advances one bounded step: clears a stale list, indexes one trash slot, or swaps generations.</summary>
    public void Step(GameData data)
    {
        if (clear >= 0 && clear < building.Lists.Count)
        {
            building.Lists[clear++].Clear();
            return;
        }
        clear = -1;
        TrashContainer container = data.trashSystem == null ? null : data.trashSystem.container;
        if (container == null || !Port.Has(container.trashObjPool, index)
            || !Port.Has(container.trashDataPool, index) || index >= container.trashCursor)
        {
            Map map = active; active = building; building = map; index = 1; clear = 0; return;
        }
        int i = index++;
        if (container.trashObjPool[i].item <= 0 || container.trashObjPool[i].count <= 0) return;
        TrashData trashData = container.trashDataPool[i];
        int planet = trashData.landPlanetId > 0 ? trashData.landPlanetId : trashData.nearPlanetId;
        if (planet <= 0) return;
        List<int> list;
        if (!building.Planets.TryGetValue(planet, out list))
        {
            list = new List<int>();
            building.Planets.Add(planet, list);
            building.Lists.Add(list);
        }
        list.Add(i);
    }
}

internal struct StackState
{
    public int Count;
    public int Points;
    public int Limit;
    public int Available;
    public int PointLimit;
    public bool Supply;
    public bool Demand;
    public bool DiscardPoints;
}
