// Stand-in for the game's own classes that the plug-in patches and reads: a plain one-box
// employee flow, one step a call, not the game. Patched methods are kept from inlining, so a
// patch reaches calls from inside the game too.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class GameData : MonoBehaviour
{
    public static GameData Instance;

    private void Awake()
    {
        Instance = this;
    }
}

public class NetworkSpawner : MonoBehaviour
{
    public void EmployeeDestroyBox(GameObject box)
    {
        Destroy(box);
    }
}

public class ManagerBlackboard : MonoBehaviour
{
    public void SpawnBoxFromEmployee(Vector3 position, int productID, int numberOfProducts)
    {
        GameObject box = new GameObject("Box");
        BoxData data = box.AddComponent<BoxData>();
        data.productID = productID;
        data.numberOfProducts = numberOfProducts;
        box.transform.position = position;
        box.transform.SetParent(GetComponent<NPC_Manager>().boxesOBJ.transform, true);
    }
}

public class ProductListing : MonoBehaviour
{
    public static ProductListing Instance;

    private void Awake()
    {
        Instance = this;
    }

    public void SetBoxColor(GameObject box, int productID)
    {
    }
}

public class SaveBehaviour : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePersistentValues()
    {
    }
}

public class BoxData : MonoBehaviour
{
    public int productID;
    public int numberOfProducts;
}

public class Data_Container : MonoBehaviour
{
    // Product and count pairs; a count of -1 is an empty slot or row.
    public int[] productInfoArray;
    public Transform standSpot;

    public void EmployeeUpdateArrayValuesStorage(int slot, int productID, int numberOfProducts)
    {
        productInfoArray[slot] = productID;
        productInfoArray[slot + 1] = numberOfProducts;
    }
}

public class NPC_Info : MonoBehaviour
{
    public int taskPriority;
    public int state;
    public bool employeeDismissed;
    public int equippedItem;
    public GameObject randomBox;
    public int boxProductID;
    public int boxNumberOfProducts;
    // The restocker's task: shelf, row, storage, slot, product.
    public int[] productAvailableArray;
    public GameObject dummyBoxPrefab;
    public GameObject instantiatedOBJ;

    /// <summary>
    /// Only stores the value, while a Mirror-woven Network property of a sync var also marks it
    /// dirty so that clients receive the change.
    /// </summary>
    public int NetworkboxProductID { set { boxProductID = value; } }

    public int NetworkboxNumberOfProducts { set { boxNumberOfProducts = value; } }

    // On the host a client RPC runs its user code at once.
    public void RpcEquipNPCItem(int item, int productID)
    {
        UserCode_RpcEquipNPCItem__Int32__Int32(item, productID);
    }

    // Shows item 1, a box, or item 0, nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UserCode_RpcEquipNPCItem__Int32__Int32(int item, int productID)
    {
        if (instantiatedOBJ != null) Destroy(instantiatedOBJ);
        instantiatedOBJ = item == 1 ? Instantiate(dummyBoxPrefab, transform.Find("EquippedItem")) : null;
    }
}

public class NPC_Manager : MonoBehaviour
{
    private const int MaxProductsPerRow = 20;
    public GameObject employeeParentOBJ;
    public GameObject boxesOBJ;
    public GameObject storageOBJ;
    public GameObject shelvesOBJ;
    public bool employeesOnRiot;
    public List<string> lowProductCountList = new List<string>();
    public List<string> mediumProductCountList = new List<string>();
    public List<string> highProductCountList = new List<string>();
    public List<string> veryHighProductCountList = new List<string>();

    private void Update()
    {
        for (int i = 0; i < employeeParentOBJ.transform.childCount; i++) EmployeeNPCControl(i);
    }

    public int GetMaxProductsPerRow(int shelfIndex, int productID)
    {
        return MaxProductsPerRow;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EmployeeNPCControl(int employeeIndex)
    {
        NPC_Info employee = employeeParentOBJ.transform.GetChild(employeeIndex).GetComponent<NPC_Info>();
        int[] task = employee.productAvailableArray;
        if (employee.taskPriority == 3) {
            if (employee.state == 1) {
                BoxData data = employee.randomBox.GetComponent<BoxData>();
                EquipBox(employee, data.productID, data.numberOfProducts);
                GetComponent<NetworkSpawner>().EmployeeDestroyBox(employee.randomBox);
                employee.state = 2;
            } else if ((employee.state == 2 || employee.state == 18) && StoreBox(employee)) {
                employee.state = 5;
            } else if (employee.state == 5) {
                UnequipBox(employee);
            }
        } else if (employee.taskPriority == 2) {
            if (employee.state == 2) {
                Data_Container storage = storageOBJ.transform.GetChild(task[2]).GetComponent<Data_Container>();
                EquipBox(employee, storage.productInfoArray[task[3]], storage.productInfoArray[task[3] + 1]);
                storage.EmployeeUpdateArrayValuesStorage(task[3], -1, -1);
                employee.GetComponent<NavMeshAgent>().destination = Shelf(task).standSpot.position;
                employee.state = 3;
            } else if (employee.state == 3) {
                employee.state = 4;
            } else if (employee.state == 4) {
                int[] rows = Shelf(task).productInfoArray;
                int moved = Math.Min(employee.boxNumberOfProducts, GetMaxProductsPerRow(task[0], task[4]) - rows[task[1] + 1]);
                rows[task[1] + 1] += moved;
                employee.NetworkboxNumberOfProducts = employee.boxNumberOfProducts - moved;
                employee.state = 5;
            } else if (employee.state == 5) {
                employee.state = employee.boxNumberOfProducts <= 0 ? 6 : 30;
            } else if (employee.state == 6 || (employee.state == 30 && StoreBox(employee))) {
                UnequipBox(employee);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipBox(NPC_Info employee)
    {
        employee.equippedItem = 0;
        employee.RpcEquipNPCItem(0, 0);
        employee.state = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropBoxOnGround(NPC_Info employee)
    {
        GetComponent<ManagerBlackboard>().SpawnBoxFromEmployee(
            employee.transform.position, employee.boxProductID, employee.boxNumberOfProducts);
        UnequipBox(employee);
    }

    private static void EquipBox(NPC_Info employee, int productID, int numberOfProducts)
    {
        employee.NetworkboxProductID = productID;
        employee.NetworkboxNumberOfProducts = numberOfProducts;
        employee.equippedItem = 1;
        employee.RpcEquipNPCItem(1, productID);
    }

    private Data_Container Shelf(int[] task)
    {
        return shelvesOBJ.transform.GetChild(task[0]).GetComponent<Data_Container>();
    }

    // Puts the held box into the first free storage slot; false while storage is full.
    private bool StoreBox(NPC_Info employee)
    {
        for (int i = 0; i < storageOBJ.transform.childCount; i++) {
            Data_Container storage = storageOBJ.transform.GetChild(i).GetComponent<Data_Container>();
            for (int slot = 0; slot < storage.productInfoArray.Length; slot += 2) {
                if (storage.productInfoArray[slot + 1] >= 0) continue;
                storage.EmployeeUpdateArrayValuesStorage(slot, employee.boxProductID, employee.boxNumberOfProducts);
                return true;
            }
        }
        return false;
    }
}
