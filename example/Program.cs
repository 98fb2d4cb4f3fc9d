/*
 * Builds a store with a storage employee about to pick up a floor box and a restocker about to
 * take product 5 from storage. It runs frames until both are idle, printing their state after each
 * frame. It then saves and prints the storage slots, each shelf's first row and the boxes left on
 * the floor.
 */
using System;
using UnityEngine;

// One storage employee and one restocker, each on its first task, in a store with boxes to spare.
internal static class Program
{
    private static void Main()
    {
        Store store = new Store();
        NPC_Manager manager = store.Manager;
        // Priority 3 and state 1 make NPC_Manager pick up this employee's randomBox on the next
        // frame.
        NPC_Info storer = store.AddEmployee(3, 1, 0f);
        storer.randomBox = store.AddFloorBox(1, 12, 2f);
        store.AddFloorBox(2, 12, 4f);
        store.AddFloorBox(3, 12, 6f);
        store.AddFloorBox(4, 12, 40f);
        // Four full slots for products 5 to 8 with 12 each, then two free slots.
        Data_Container storage = store.AddStorage(10f, 5, 12, 6, 12, 7, 12, 8, 12, -1, -1, -1, -1);
        Data_Container[] shelves = { store.AddShelf(12f, 5, 3), store.AddShelf(14f, 6, 0), store.AddShelf(16f, 7, 10),
            store.AddShelf(18f, 8, 17) };
        NPC_Info restocker = store.AddEmployee(2, 2, 10f);
        // Shelf 0, row 0, storage 0, slot 0, product 5: the restocker takes 5 x 12 from the first
        // slot to shelf 0, which holds 3.
        restocker.productAvailableArray = new[] { 0, 0, 0, 0, 5 };
        // Task entries: shelf, row, storage, slot, product, and a sixth field, lowest rows first.
        manager.lowProductCountList.Add("1|0|0|2|6|0");
        manager.mediumProductCountList.Add("0|0|0|0|5|0");
        manager.highProductCountList.Add("2|0|0|4|7|0");
        manager.veryHighProductCountList.Add("3|0|0|6|8|0");

        store.RunUntilIdle(frame => Console.WriteLine("frame " + frame + ": storage employee " + Describe(storer)
            + "; restocker " + Describe(restocker)));
        // Saving runs after the loop, once every employee is idle or 100 frames have passed.
        store.Game.GetComponent<SaveBehaviour>().SavePersistentValues();

        Console.WriteLine("storage slots (product x count): " + string.Join(", ", Pairs(storage.productInfoArray)));
        for (int i = 0; i < shelves.Length; i++)
            Console.WriteLine("shelf " + i + " row 0: product " + shelves[i].productInfoArray[0] + ", "
                + shelves[i].productInfoArray[1] + " of " + manager.GetMaxProductsPerRow(i, shelves[i].productInfoArray[0]));
        foreach (BoxData box in store.FloorBoxes())
            Console.WriteLine("floor box: product " + box.productID + " x " + box.numberOfProducts + " at x " + box.transform.position.x);
        store.Dispose();
    }

    private static string Describe(NPC_Info employee)
    {
        return "state " + employee.state + ", holds " + (employee.equippedItem == 1
            ? "product " + employee.boxProductID + " x " + employee.boxNumberOfProducts : "nothing")
            + ", boxes in hand " + Store.BoxesShown(employee);
    }

    private static string[] Pairs(int[] array)
    {
        // An odd-length array loses its last value, since the count is halved.
        string[] pairs = new string[array.Length / 2];
        for (int i = 0; i < pairs.Length; i++) pairs[i] = array[2 * i] + " x " + array[2 * i + 1];
        return pairs;
    }
}
