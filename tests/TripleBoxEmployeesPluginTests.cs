/*
 * Checks the plug-in against the game and engine classes. Each test builds a fresh Store, places
 * storage, shelves, floor boxes and employees along x, and drives them through
 * MonoBehaviour.RunFrame or direct calls. It then asserts on container arrays, floor boxes and the
 * boxes shown in an employee's hands. Storage employee cases start from Storer, with the employee
 * about to pick up one floor box. Restocker cases start from Restocker, with task entries for
 * products 6 and 7 waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using TripleBoxEmployees;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

// Harmony patches and the plug-in's batches are process-wide, so every test stays in this one
// class, which xunit runs one test at a time, each on a fresh store.
public sealed class TripleBoxEmployeesPluginTests : IDisposable
{
    private readonly Store store = new Store();
    private Data_Container[] storages;
    private Data_Container[] shelves;

    public void Dispose()
    {
        store.Dispose();
    }

    [Fact]
    public void LoadingPatchesTheGameAndUnloadingRemovesThePatches()
    {
        NPC_Info employee = store.AddEmployee(3, 0, 0f);
        // Item 1 shows the base box, and while the patches are in place, item 7 adds an extra box
        // of product 2 on it.
        employee.RpcEquipNPCItem(1, 1);
        employee.RpcEquipNPCItem(7, 2);
        Assert.Equal(2, Store.BoxesShown(employee));
        UnityEngine.Object.Destroy(store.Plugin);
        // Unpatched, the game treats item 7 as no item at all.
        employee.RpcEquipNPCItem(7, 2);
        Assert.Equal(0, Store.BoxesShown(employee));
    }

    [Fact]
    public void StorageEmployeeTakesTwoMoreFloorBoxesNearestFirst()
    {
        NPC_Info storer = Storer();
        store.AddFloorBox(2, 12, 9f);
        store.AddFloorBox(3, 12, 5f);
        store.AddFloorBox(4, 12, 7f);
        MonoBehaviour.RunFrame();
        // Besides its own box at x 2, the employee at x 0 takes the two nearest: product 3 at 5
        // and product 4 at 7. Product 2 at 9 is left.
        Assert.Equal(new[] { 2 }, store.FloorBoxes().Select(box => box.productID));
        Assert.Equal(3, Store.BoxesShown(storer));
    }

    [Fact]
    public void StorageEmployeeStoresEveryCarriedBox()
    {
        NPC_Info storer = Storer();
        store.AddFloorBox(2, 12, 4f);
        store.AddFloorBox(3, 11, 6f);
        List<int> shown = new List<int>();
        store.RunUntilIdle(frame => shown.Add(Store.BoxesShown(storer)));
        // The three free slots fill in order with the base box's product 1 and then the extras,
        // and the boxes shown fall one at a time from 3 to 0.
        Assert.Equal(new[] { 1, 12, 2, 12, 3, 11 }, storages[0].productInfoArray);
        Assert.Equal(0, storer.state);
        Assert.Equal(0, storer.equippedItem);
        Assert.Equal(new[] { 3, 2, 1, 0 }, shown.Distinct());
    }

    [Fact]
    public void RestockerTakesTwoMoreStorageBoxesWhoseShelvesNeedThem()
    {
        NPC_Info restocker = Restocker();
        // A CanvasSigns child marks this storage, whose emptied slot keeps its product with a
        // count of -1, while the unmarked storage sets both to -1.
        new GameObject("CanvasSigns").transform.SetParent(storages[1].transform, false);
        MonoBehaviour.RunFrame();
        // EmployeeNPCControl empties slot 0 for the restocker's own task and the plug-in empties
        // slot 2 for the product 6 entry; slot 4, already empty, stays as it was.
        Assert.Equal(new[] { -1, -1, -1, -1, 6, -1 }, storages[0].productInfoArray);
        Assert.Equal(new[] { 7, -1, 8, 12 }, storages[1].productInfoArray);
        Assert.Equal(3, Store.BoxesShown(restocker));
    }

    [Fact]
    public void RestockerFillsEachShelfThenReturnsItsBoxes()
    {
        NPC_Info restocker = Restocker();
        List<int> shown = new List<int>();
        store.RunUntilIdle(frame => shown.Add(Store.BoxesShown(restocker)));
        // Shelf 2 holds 10 of 20, so only 10 of its 12 go on, the 2 left return to slot 0 of
        // storage 0, and shelf 2 is the last destination.
        Assert.Equal(new[] { 12, 12, 20 }, shelves.Select(shelf => shelf.productInfoArray[1]));
        Assert.Equal(16f, restocker.GetComponent<NavMeshAgent>().destination.x);
        Assert.Equal(new[] { 7, 2, -1, -1, 6, -1 }, storages[0].productInfoArray);
        Assert.Empty(store.FloorBoxes());
        Assert.Equal(0, restocker.state);
        Assert.Equal(0, restocker.equippedItem);
        Assert.Equal(new[] { 3, 2, 1, 0 }, shown.Distinct());
    }

    [Theory]
    [InlineData("reassigned", "2x12 3x11")]
    [InlineData("dismissed", "1x12 2x12 3x11")]
    [InlineData("destroyed", "2x12 3x11")]
    public void TripEndingEarlyPutsCarriedBoxesOnTheFloorBesideTheEmployee(string end, string floor)
    {
        NPC_Info storer = Storer();
        store.AddFloorBox(2, 12, 4f);
        store.AddFloorBox(3, 11, 6f);
        MonoBehaviour.RunFrame();
        storer.transform.position = new Vector3(30f, 0f, 0f);
        if (end == "reassigned") storer.taskPriority = 0;
        if (end == "dismissed") {
            storer.employeeDismissed = true;
            // DropBoxOnGround spawns the base box itself, which is why product 1 joins the extras
            // on the floor only in this case.
            store.Manager.DropBoxOnGround(storer);
        }
        if (end == "destroyed") {
            MonoBehaviour.RunFrame();
            UnityEngine.Object.Destroy(storer.gameObject);
        }
        MonoBehaviour.RunFrame();
        Assert.Equal(floor, string.Join(" ", store.FloorBoxes().Select(box => box.productID + "x" + box.numberOfProducts)));
        // Every dropped box lands within one unit along x of the employee at 30.
        Assert.All(store.FloorBoxes(), box => Assert.InRange(box.transform.position.x, 30f, 31f));
    }

    [Fact]
    public void SavingPutsCarriedBoxesOnTheFloorFirst()
    {
        NPC_Info storer = Storer();
        store.AddFloorBox(2, 12, 4f);
        store.AddFloorBox(3, 11, 6f);
        MonoBehaviour.RunFrame();
        store.Game.GetComponent<SaveBehaviour>().SavePersistentValues();
        // Saving leaves the extras on the floor and only the base box in hand.
        Assert.Equal(new[] { 2, 3 }, store.FloorBoxes().Select(box => box.productID));
        Assert.Equal(1, Store.BoxesShown(storer));
    }

    [Fact]
    public void StackShowsEachExtraAboveTheLastAndRemovesThemByProduct()
    {
        NPC_Info employee = store.AddEmployee(3, 0, 0f);
        employee.RpcEquipNPCItem(1, 1);
        employee.RpcEquipNPCItem(7, 2);
        employee.RpcEquipNPCItem(7, 3);
        Transform baseBox = employee.transform.Find("EquippedItem").GetChild(0);
        // Each extra sits 0.62 above the one below it.
        Assert.Equal(new[] { 0.62f, 1.24f }, Store.Extras(baseBox).Select(extra => extra.position.y - baseBox.position.y));
        // Item 6 removes the extra of the given product, and the one above it moves down into its
        // place.
        employee.RpcEquipNPCItem(6, 2);
        Assert.Equal(new[] { 3 }, Store.Extras(baseBox).Select(extra => extra.GetComponent<BoxVisualProduct>().ProductId));
        Assert.Equal(0.62f, Store.Extras(baseBox).Single().position.y - baseBox.position.y);
        // With no extra of that product, the first extra goes and the base box takes its product.
        employee.RpcEquipNPCItem(6, 9);
        Assert.Empty(Store.Extras(baseBox));
        Assert.Equal(3, baseBox.GetComponent<BoxVisualProduct>().ProductId);
        employee.RpcEquipNPCItem(7, 4);
        employee.RpcEquipNPCItem(0, 0);
        Assert.Equal(0, Store.BoxesShown(employee));
    }

    [Fact]
    public void JoiningPlayersGameTakesNothingExtra()
    {
        NPC_Info storer = Storer();
        store.AddFloorBox(2, 12, 4f);
        NetworkServer.active = false;
        // On a joining player's game the storage employee takes only its own box, so product 2
        // stays on the floor.
        MonoBehaviour.RunFrame();
        Assert.Single(store.FloorBoxes());
        Assert.Equal(1, Store.BoxesShown(storer));
    }

    [Fact]
    public void FloorBoxesOutOfReachEmptyOrTargetedAreLeft()
    {
        NPC_Info storer = Storer();
        store.AddFloorBox(2, 12, -26f);
        store.AddFloorBox(-1, 12, 3f);
        store.AddFloorBox(3, 0, 3f);
        store.AddEmployee(3, 1, 5f).randomBox = store.AddFloorBox(4, 12, 4f);
        MonoBehaviour.RunFrame();
        // Left are product 2 at x -26 as out of reach, the box of product -1 and the box with
        // count 0; product 4 is gone because the other employee picks it up as its own randomBox.
        Assert.Equal(new[] { 2, -1, 3 }, store.FloorBoxes().Select(box => box.productID));
        Assert.Equal(1, Store.BoxesShown(storer));
    }

    [Fact]
    public void TaskEntriesThatDoNotFitAreSkipped()
    {
        NPC_Info restocker = Restocker();
        store.Manager.highProductCountList.Clear();
        // This third storage, at x 40, is index 2 under the storage object, the one the
        // out-of-reach entry names.
        Data_Container far = store.AddStorage(40f, 6, 12);
        store.AddShelf(18f, 6, 20);
        store.AddShelf(20f, 12, 0);
        // Too few fields, not a number, a storage slot holding another product, an empty slot, a
        // storage out of reach, a full row, and an odd slot.
        store.Manager.lowProductCountList.AddRange(new[] { "1|0|0|2|6", "1|0|0|2|6|x", "2|0|0|2|7|0",
            "1|0|0|4|6|0", "1|0|2|0|6|0", "3|0|0|2|6|0", "4|0|1|1|12|0" });
        MonoBehaviour.RunFrame();
        // Only slot 0, for the restocker's own task, is emptied, since every entry in the low list
        // is refused.
        Assert.Equal(new[] { -1, -1, 6, 12, 6, -1 }, storages[0].productInfoArray);
        Assert.Equal(new[] { 7, 12, 8, 12 }, storages[1].productInfoArray);
        Assert.Equal(new[] { 6, 12 }, far.productInfoArray);
        Assert.Equal(1, Store.BoxesShown(restocker));
    }

    [Fact]
    public void CarriedBoxWhoseShelfNoLongerNeedsProductIsReturned()
    {
        Restocker();
        MonoBehaviour.RunFrame();
        // The row now holds another product.
        shelves[1].productInfoArray[0] = 9;
        store.RunUntilIdle();
        // Shelf 1 gets none of product 6, whose whole box returns to slot 0 of storage 0, and the
        // 2 left of product 7 go to slot 2.
        Assert.Equal(new[] { 12, 0, 20 }, shelves.Select(shelf => shelf.productInfoArray[1]));
        Assert.Equal(new[] { 6, 12, 7, 2, 6, -1 }, storages[0].productInfoArray);
    }

    // A storage employee at x 0 about to pick up its floor box of product 1, with three free slots.
    private NPC_Info Storer()
    {
        storages = new[] { store.AddStorage(10f, -1, -1, -1, -1, -1, -1) };
        NPC_Info storer = store.AddEmployee(3, 1, 0f);
        storer.randomBox = store.AddFloorBox(1, 12, 2f);
        return storer;
    }

    // A restocker about to take product 5 from storage, where products 6 and 7 wait for their
    // shelves and a labelled empty slot keeps product 6.
    private NPC_Info Restocker()
    {
        storages = new[] { store.AddStorage(10f, 5, 12, 6, 12, 6, -1), store.AddStorage(12f, 7, 12, 8, 12) };
        shelves = new[] { store.AddShelf(12f, 5, 0), store.AddShelf(14f, 6, 0), store.AddShelf(16f, 7, 10) };
        NPC_Info restocker = store.AddEmployee(2, 2, 10f);
        restocker.productAvailableArray = new[] { 0, 0, 0, 0, 5 };
        store.Manager.highProductCountList.AddRange(new[] { "1|0|0|2|6|0", "2|0|1|0|7|0" });
        return restocker;
    }
}
