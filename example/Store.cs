/*
 * Sets up the host side of a small store. It marks the network server active, puts the plug-in on
 * one object and the game's components on another, and gives NPC_Manager parent objects for
 * employees, floor boxes, storage and shelves. The builder methods place boxes, containers and
 * employees at an x position under those parents. RunUntilIdle steps the shared frame loop until
 * every employee is in state 0. BoxesShown and Extras count the children of an employee's
 * EquippedItem to read back what it visibly carries. Dispose destroys both root objects, and with
 * them their children and behaviours.
 */
using System;
using System.Collections.Generic;
using Mirror;
using TripleBoxEmployees;
using UnityEngine;
using UnityEngine.AI;

// The host's part: this game is the host, the plug-in is loaded as BepInEx loads it, and a small
// store is built from the game's stand-ins, laid out along x.
public sealed class Store : IDisposable
{
    public readonly GameObject Plugin = new GameObject("BepInEx");
    public readonly GameObject Game = new GameObject("GameDataManager");
    public readonly NPC_Manager Manager;
    private readonly GameObject boxPrefab = new GameObject("DummyBox");

    public Store()
    {
        // The plug-in takes extra boxes only on the host, as the joining-player test shows by
        // clearing this.
        NetworkServer.active = true;
        // Added before the game's behaviours, so any Update it has runs ahead of NPC_Manager's
        // each frame, since the frame loop keeps the order of adding.
        Plugin.AddComponent<TripleBoxEmployeesPlugin>();
        Game.AddComponent<GameData>();
        Game.AddComponent<NetworkSpawner>();
        Game.AddComponent<ManagerBlackboard>();
        Game.AddComponent<ProductListing>();
        Game.AddComponent<SaveBehaviour>();
        Manager = Game.AddComponent<NPC_Manager>();
        Manager.employeeParentOBJ = Child(Game, "Employees");
        Manager.boxesOBJ = Child(Game, "Boxes");
        Manager.storageOBJ = Child(Game, "Storage");
        Manager.shelvesOBJ = Child(Game, "Shelves");
        Child(boxPrefab, "Canvas");
        Child(boxPrefab, "BoxMesh");
    }

    public GameObject AddFloorBox(int productID, int count, float x)
    {
        Game.GetComponent<ManagerBlackboard>().SpawnBoxFromEmployee(new Vector3(x, 0f, 0f), productID, count);
        Transform boxes = Manager.boxesOBJ.transform;
        // SetParent appends, so the box just spawned is the last child of the boxes object.
        return boxes.GetChild(boxes.childCount - 1).gameObject;
    }

    // Slots are product and count pairs, a count of -1 for an empty slot.
    public Data_Container AddStorage(float x, params int[] slots)
    {
        return AddContainer(Manager.storageOBJ, x, slots);
    }

    public Data_Container AddShelf(float x, int productID, int count)
    {
        return AddContainer(Manager.shelvesOBJ, x, new[] { productID, count });
    }

    public NPC_Info AddEmployee(int taskPriority, int state, float x)
    {
        GameObject body = Child(Manager.employeeParentOBJ, "Employee");
        body.transform.position = new Vector3(x, 0f, 0f);
        Child(body, "EquippedItem");
        body.AddComponent<NavMeshAgent>();
        NPC_Info employee = body.AddComponent<NPC_Info>();
        employee.taskPriority = taskPriority;
        employee.state = state;
        // RpcEquipNPCItem copies this prefab, with its Canvas and BoxMesh children, under
        // EquippedItem to show a box.
        employee.dummyBoxPrefab = boxPrefab;
        return employee;
    }

    // Runs frames until every employee is back in state 0, at most 100.
    public void RunUntilIdle(Action<int> afterFrame = null)
    {
        // Idleness is checked before each frame, so an already idle store runs no frame;
        // afterFrame gets frame numbers counted from 1.
        for (int frame = 1; frame <= 100 && !Idle(); frame++) {
            MonoBehaviour.RunFrame();
            if (afterFrame != null) afterFrame(frame);
        }
    }

    public List<BoxData> FloorBoxes()
    {
        List<BoxData> boxes = new List<BoxData>();
        for (int i = 0; i < Manager.boxesOBJ.transform.childCount; i++)
            boxes.Add(Manager.boxesOBJ.transform.GetChild(i).GetComponent<BoxData>());
        return boxes;
    }

    // The boxes shown in an employee's hands: the equipped box and the extras stacked on it.
    public static int BoxesShown(NPC_Info employee)
    {
        Transform item = employee.transform.Find("EquippedItem");
        // The first child of EquippedItem counts as the base box and extras are looked for among
        // its children, so a second child of EquippedItem is never counted.
        return item.childCount == 0 ? 0 : 1 + Extras(item.GetChild(0)).Count;
    }

    // The extras stacked on a carried box, bottom first.
    public static List<Transform> Extras(Transform baseBox)
    {
        List<Transform> extras = new List<Transform>();
        for (int i = 0; i < baseBox.childCount; i++) {
            if (baseBox.GetChild(i).name == "TripleBoxExtra") extras.Add(baseBox.GetChild(i));
        }
        return extras;
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Plugin);
        UnityEngine.Object.Destroy(Game);
    }

    private bool Idle()
    {
        for (int i = 0; i < Manager.employeeParentOBJ.transform.childCount; i++) {
            if (Manager.employeeParentOBJ.transform.GetChild(i).GetComponent<NPC_Info>().state != 0) return false;
        }
        return true;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static Data_Container AddContainer(GameObject parent, float x, int[] array)
    {
        GameObject body = Child(parent, "Container");
        body.transform.position = new Vector3(x, 0f, 0f);
        Data_Container container = body.AddComponent<Data_Container>();
        container.productInfoArray = array;
        // The stand spot is the container itself, so a restocker's destination is the shelf's own
        // x.
        container.standSpot = body.transform;
        return container;
    }
}
