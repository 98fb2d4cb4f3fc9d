/*
 * Lets storage and restocking employees carry up to two extra boxes on the host, shown as boxes
 * stacked on the one they hold. A Harmony postfix on EmployeeNPCControl watches for the state
 * changes that follow a pickup. It then takes nearby ground boxes or storage-shelf slots into a
 * per-employee Batch in the shared Batches dictionary. Prefixes on EmployeeNPCControl and
 * UnequipBox feed that queued cargo back into the employee one box at a time, and RPC item codes 7
 * and 6 add and remove the stacked visuals. A dismissal, role change, drop, save or plugin
 * teardown respawns every queued cargo as a real box and ends the batch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace TripleBoxEmployees
{
    /// <summary>
    /// Tags a carried box visual with the product it shows, so ConsumeVisual can find the extra
    /// that matches a product and recolor the base box.
    /// </summary>
    public sealed class BoxVisualProduct : MonoBehaviour
    {
        public int ProductId;
    }

    [BepInPlugin("com.dornelix.supermarkettogether.tripleboxemployees", "Triple Box Employees", "1.0.11")]
    public sealed class TripleBoxEmployeesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Compared with NPC_Info.taskPriority. A Batch stores one of these roles, so a later role
        /// change can be detected.
        /// </summary>
        private const int Restocker = 2;
        private const int Storage = 3;
        /// <summary>
        /// Used for two checks: the distance from the employee to ground boxes, and the distance
        /// between storage stand spots.
        /// </summary>
        private const float PickupRadius = 25f;
        /// <summary>
        /// Vertical spacing of the stacked extras: the first sits 0.62 above the base box and the
        /// second 1.24.
        /// </summary>
        private const float StackStep = 0.62f;
        /// <summary>
        /// An entry exists only while an employee holds extras or has cleanup boxes pending. The
        /// Postfix checks ContainsKey so no second batch starts on top of one.
        /// </summary>
        private static readonly Dictionary<NPC_Info, Batch> Batches = new Dictionary<NPC_Info, Batch>();
        /// <summary>
        /// Looked up by reflection. If the lookup returns null, SendVisual does nothing and only
        /// the visuals are lost; the cargo logic still runs.
        /// </summary>
        private static readonly MethodInfo RpcEquip = typeof(NPC_Info).GetMethod(
            "RpcEquipNPCItem", BindingFlags.Instance | BindingFlags.Public);
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony("com.dornelix.supermarkettogether.tripleboxemployees");
            // Applies every patch class in this assembly: EmployeeControlPatch, UnequipPatch,
            // DropPatch, SavePatch and BoxVisualPatch.
            harmony.PatchAll(typeof(TripleBoxEmployeesPlugin).Assembly);
            Logger.LogInfo("Triple-box storage and restocking enabled on the host.");
        }

        private void Update()
        {
            // Batches are only managed on the server; clients only render the RPC visuals.
            if (!NetworkServer.active) return;
            // Iterates over a copy, because entries are removed inside the loop.
            foreach (KeyValuePair<NPC_Info, Batch> entry in new List<KeyValuePair<NPC_Info, Batch>>(Batches)) {
                // Records the position every frame, so if the employee object is destroyed,
                // ReleaseExtras can still spawn the cargo where it was last seen.
                if (entry.Key != null) entry.Value.LastPosition = entry.Key.transform.position;
                if (entry.Key == null || entry.Key.employeeDismissed || entry.Key.taskPriority != entry.Value.Role) {
                    ReleaseExtras(entry.Key, entry.Value);
                    Batches.Remove(entry.Key);
                }
            }
        }

        private void OnDestroy()
        {
            // Turns every carried extra back into a world box before the patches are removed, so
            // no cargo is left only in memory.
            if (NetworkServer.active) ReleaseAll();
            Batches.Clear();
            if (harmony != null) harmony.UnpatchSelf();
        }

        /// <summary>
        /// Task holds the parsed six-field restock task for cargo taken from storage; ground-box
        /// cargo leaves it null.
        /// </summary>
        private sealed class Cargo
        {
            internal int ProductId;
            internal int Count;
            internal int[] Task;
        }

        /// <summary>
        /// Role is fixed when the batch is created. Extras wait to be used, EmptyBoxes and
        /// LeftoverBoxes hold restock boxes that are done, and ActiveCleanup is the box being
        /// handled in cleanup. VisualCount starts at 1 for the base box and grows by one for each
        /// extra shown.
        /// </summary>
        private sealed class Batch
        {
            internal int Role;
            internal bool CleaningUp;
            internal Cargo ActiveCleanup;
            internal Vector3 LastPosition;
            internal readonly Queue<Cargo> Extras = new Queue<Cargo>();
            internal readonly Queue<Cargo> EmptyBoxes = new Queue<Cargo>();
            internal readonly Queue<Cargo> LeftoverBoxes = new Queue<Cargo>();
            internal int VisualCount = 1;
        }

        [HarmonyPatch(typeof(NPC_Manager), "EmployeeNPCControl")]
        private static class EmployeeControlPatch
        {
            private static bool Prefix(NPC_Manager __instance, int __0, out int __state)
            {
                // The state before the original runs goes to __state, and -999 marks no employee
                // or no server, which makes the Postfix skip.
                NPC_Info employee = NetworkServer.active ? GetEmployee(__instance, __0) : null;
                __state = employee == null ? -999 : employee.state;
                Batch batch;
                if (employee != null && !employee.employeeDismissed && !__instance.employeesOnRiot
                    && employee.taskPriority == Restocker && employee.state == 5
                    && Batches.TryGetValue(employee, out batch) && !batch.CleaningUp) {
                    // A restocker with a batch that reaches state 5 outside cleanup skips the
                    // original handling. FinishRestockingBox loads the next queued box instead.
                    FinishRestockingBox(__instance, employee, batch);
                    return false;
                }
                return true;
            }

            private static void Postfix(NPC_Manager __instance, int __0, int __state)
            {
                if (!NetworkServer.active || __state < 0) return;
                NPC_Info employee = GetEmployee(__instance, __0);
                // Only an employee holding a box (equippedItem 1) with no existing batch gets a
                // collect pass.
                if (employee == null || employee.equippedItem != 1 || Batches.ContainsKey(employee)) return;
                // A storage employee moving from state 1 to state 18 or 2 starts a ground-box
                // collect; a restocker moving from state 2 to state 3 starts a storage collect.
                if (employee.taskPriority == Storage && __state == 1 && (employee.state == 18 || employee.state == 2)) {
                    CollectGroundBoxes(__instance, employee);
                    return;
                }
                if (employee.taskPriority == Restocker && __state == 2 && employee.state == 3) {
                    CollectStorageBoxes(__instance, employee);
                }
            }
        }

        /// <summary>
        /// The index is a child index under employeeParentOBJ. Returns null for an out-of-range
        /// index or a child without NPC_Info.
        /// </summary>
        private static NPC_Info GetEmployee(NPC_Manager manager, int index)
        {
            if (manager == null || manager.employeeParentOBJ == null) return null;
            Transform parent = manager.employeeParentOBJ.transform;
            if (index < 0 || index >= parent.childCount) return null;
            return parent.GetChild(index).GetComponent<NPC_Info>();
        }

        /// <summary>
        /// Scans boxesOBJ for valid, non-empty boxes within PickupRadius that neither this employee
        /// (randomBox) nor another storage worker targets. The nearest boxes are taken first, up to
        /// two. Each one's contents become Cargo and the box itself is destroyed through the
        /// spawner.
        /// </summary>
        private static void CollectGroundBoxes(NPC_Manager manager, NPC_Info employee)
        {
            if (manager.boxesOBJ == null || employee.boxNumberOfProducts <= 0) return;
            Transform parent = manager.boxesOBJ.transform;
            List<GameObject> candidates = new List<GameObject>();
            for (int i = 0; i < parent.childCount; i++) {
                GameObject box = parent.GetChild(i).gameObject;
                if (box == null || box == employee.randomBox || IsTargetedByAnotherEmployee(manager, employee, box)) continue;
                BoxData data = box.GetComponent<BoxData>();
                if (data == null || data.productID < 0 || data.numberOfProducts <= 0) continue;
                if (Vector3.Distance(employee.transform.position, box.transform.position) <= PickupRadius)
                    candidates.Add(box);
            }
            // Squared distances give the same order as real distances without a square root.
            candidates.Sort((a, b) => Vector3.SqrMagnitude(a.transform.position - employee.transform.position)
                .CompareTo(Vector3.SqrMagnitude(b.transform.position - employee.transform.position)));
            Batch batch = new Batch { Role = Storage, LastPosition = employee.transform.position };
            NetworkSpawner spawner = GameData.Instance.GetComponent<NetworkSpawner>();
            foreach (GameObject box in candidates) {
                // Two extras plus the held box makes three boxes at most.
                if (batch.Extras.Count == 2) break;
                if (box == null) continue;
                BoxData data = box.GetComponent<BoxData>();
                if (data == null) continue;
                Cargo cargo = new Cargo { ProductId = data.productID, Count = data.numberOfProducts };
                box.transform.SetParent(null, true);
                spawner.EmployeeDestroyBox(box);
                batch.Extras.Enqueue(cargo);
                SendVisual(employee, 7, cargo.ProductId);
                batch.VisualCount++;
            }
            // With no candidates nothing is stored, and the employee continues as the original
            // code left it.
            if (batch.Extras.Count > 0) Batches[employee] = batch;
        }

        /// <summary>
        /// True when another storage worker in state 1 has this box as its randomBox, so two
        /// workers never collect the same box.
        /// </summary>
        private static bool IsTargetedByAnotherEmployee(NPC_Manager manager, NPC_Info current, GameObject box)
        {
            Transform parent = manager.employeeParentOBJ.transform;
            for (int i = 0; i < parent.childCount; i++) {
                NPC_Info other = parent.GetChild(i).GetComponent<NPC_Info>();
                if (other != null && other != current && other.taskPriority == Storage
                    && other.state == 1 && other.randomBox == box) return true;
            }
            return false;
        }

        /// <summary>
        /// Storage shelves within PickupRadius of the held box's shelf are searched, following the
        /// manager's task lists from low to very high. Each slot taken must still hold its product,
        /// be needed on its target shelf, and not be the slot already in hand. A taken slot is
        /// emptied on the storage shelf.
        /// </summary>
        private static void CollectStorageBoxes(NPC_Manager manager, NPC_Info employee)
        {
            if (manager.storageOBJ == null || employee.productAvailableArray == null || employee.productAvailableArray.Length < 5) return;
            if (employee.boxProductID < 0 || employee.boxNumberOfProducts <= 0) return;
            // Task fields as used here: [0] shelf index in shelvesOBJ, [1] shelf slot, [2] storage
            // index in storageOBJ, [3] storage slot, [4] product id.
            int baseShelf = employee.productAvailableArray[2];
            Transform storageParent = manager.storageOBJ.transform;
            if (baseShelf < 0 || baseShelf >= storageParent.childCount) return;
            Data_Container origin = storageParent.GetChild(baseShelf).GetComponent<Data_Container>();
            if (origin == null || origin.standSpot == null) return;
            Batch batch = new Batch { Role = Restocker, LastPosition = employee.transform.position };
            List<string>[] groups = { manager.lowProductCountList, manager.mediumProductCountList,
                manager.highProductCountList, manager.veryHighProductCountList };
            foreach (List<string> group in groups) {
                if (group == null) continue;
                foreach (string entry in group) {
                    if (batch.Extras.Count == 2) break;
                    int[] task;
                    if (!TryParseTask(entry, out task)) continue;
                    int shelf = task[2];
                    int slot = task[3];
                    int productId = task[4];
                    // Slots come in pairs, product id then count, so only even indices start a
                    // slot. For example, slot 4 holds the product at 4 and the count at 5.
                    if (shelf < 0 || shelf >= storageParent.childCount || slot < 0 || (slot & 1) != 0 || productId < 0) continue;
                    // Skips the storage slot the employee already took the held box from.
                    if (shelf == baseShelf && slot == employee.productAvailableArray[3]) continue;
                    Data_Container sourceShelf = storageParent.GetChild(shelf).GetComponent<Data_Container>();
                    if (sourceShelf == null || sourceShelf.productInfoArray == null || sourceShelf.standSpot == null
                        || slot + 1 >= sourceShelf.productInfoArray.Length
                        || sourceShelf.productInfoArray[slot] != productId
                        || sourceShelf.productInfoArray[slot + 1] <= 0
                        || Vector3.Distance(origin.standSpot.position, sourceShelf.standSpot.position) > PickupRadius
                        || !ShelfNeedsProduct(manager, task)) continue;
                    // The count is read before EmployeeUpdateArrayValuesStorage changes the slot.
                    Cargo cargo = new Cargo { ProductId = productId, Count = sourceShelf.productInfoArray[slot + 1], Task = task };
                    int source = sourceShelf.transform.Find("CanvasSigns") == null ? -1
                        : sourceShelf.productInfoArray[slot];
                    sourceShelf.EmployeeUpdateArrayValuesStorage(slot, source, -1);
                    batch.Extras.Enqueue(cargo);
                    SendVisual(employee, 7, cargo.ProductId);
                    batch.VisualCount++;
                }
                // Also ends the outer loop once two extras are taken.
                if (batch.Extras.Count == 2) break;
            }
            if (batch.Extras.Count > 0) Batches[employee] = batch;
        }

        /// <summary>
        /// Needs at least six '|'-separated integer fields; extra fields are ignored. For example,
        /// "3|0|7|2|15|1" gives [3,0,7,2,15,1], and one non-number field rejects the entry.
        /// </summary>
        private static bool TryParseTask(string entry, out int[] task)
        {
            task = null;
            if (string.IsNullOrEmpty(entry)) return false;
            string[] fields = entry.Split('|');
            if (fields.Length < 6) return false;
            int[] result = new int[6];
            for (int i = 0; i < result.Length; i++)
                if (!int.TryParse(fields[i], out result[i])) return false;
            task = result;
            return true;
        }
        /// <summary>
        /// True only while the target shelf slot still holds product task[4] and its count is below
        /// the row maximum. For example, a count of 12 with a maximum of 20 gives true.
        /// </summary>
        private static bool ShelfNeedsProduct(NPC_Manager manager, int[] task)
        {
            Transform parent = manager.shelvesOBJ == null ? null : manager.shelvesOBJ.transform;
            if (parent == null || task[0] < 0 || task[0] >= parent.childCount || task[1] < 0) return false;
            Data_Container shelf = parent.GetChild(task[0]).GetComponent<Data_Container>();
            if (shelf == null || shelf.productInfoArray == null || task[1] + 1 >= shelf.productInfoArray.Length
                || shelf.productInfoArray[task[1]] != task[4]) return false;
            return shelf.productInfoArray[task[1] + 1] < manager.GetMaxProductsPerRow(task[0], task[4]);
        }

        /// <summary>
        /// Item 0 makes BoxVisualPatch strip every child of EquippedItem, extras included. The
        /// count only guards against sending this with nothing shown.
        /// </summary>
        private static void ClearVisuals(NPC_Info employee, int count)
        {
            if (employee != null && count > 0) SendVisual(employee, 0, 0);
        }

        /// <summary>
        /// Item codes 6 and 7 are handled entirely by BoxVisualPatch; other codes also reach the
        /// game's own RPC handler.
        /// </summary>
        private static void SendVisual(NPC_Info employee, int item, int productId)
        {
            if (RpcEquip != null) RpcEquip.Invoke(employee, new object[] { item, productId });
        }

        /// <summary>
        /// Spawns every queued cargo from all three queues near the employee, or at LastPosition if
        /// it is gone. It then resets the visuals, re-equipping the base box if one is still held.
        /// Without GameData the queues are simply emptied.
        /// </summary>
        private static void ReleaseExtras(NPC_Info employee, Batch batch)
        {
            if (GameData.Instance != null) {
                ManagerBlackboard board = GameData.Instance.GetComponent<ManagerBlackboard>();
                Vector3 position = employee == null ? batch.LastPosition : employee.transform.position;
                ReleaseQueue(board, position, batch.Extras);
                ReleaseQueue(board, position, batch.EmptyBoxes);
                ReleaseQueue(board, position, batch.LeftoverBoxes);
                if (employee != null && batch.VisualCount > 1) {
                    ClearVisuals(employee, batch.VisualCount);
                    if (employee.equippedItem == 1) SendVisual(employee, 1, employee.boxProductID);
                }
            } else {
                batch.Extras.Clear();
                batch.EmptyBoxes.Clear();
                batch.LeftoverBoxes.Clear();
            }
            batch.VisualCount = 1;
        }

        private static void ReleaseQueue(ManagerBlackboard board, Vector3 position, Queue<Cargo> queue)
        {
            // Boxes are spread along +x by 0.5 plus 0.5 per box still queued. With three queued
            // they land at 1.5, 1.0 and 0.5.
            while (queue.Count > 0) {
                Cargo cargo = queue.Dequeue();
                if (board != null) board.SpawnBoxFromEmployee(
                    position + Vector3.right * (0.5f + queue.Count * 0.5f), cargo.ProductId, cargo.Count);
            }
        }

        /// <summary>
        /// Dequeues extras until one whose target shelf still needs its product, because shelves
        /// may have filled since collection. That cargo and its task are loaded into the employee,
        /// which is sent to the shelf in state 3. Unusable cargo goes to LeftoverBoxes, and false
        /// means the extras ran out.
        /// </summary>
        private static bool TryStartNextRestock(NPC_Manager manager, NPC_Info employee, Batch batch)
        {
            Transform shelves = manager.shelvesOBJ == null ? null : manager.shelvesOBJ.transform;
            NavMeshAgent agent = employee.GetComponent<NavMeshAgent>();
            while (batch.Extras.Count > 0) {
                Cargo cargo = batch.Extras.Dequeue();
                int[] task = cargo.Task;
                if (shelves == null || agent == null || task == null || task.Length < 5 || task[0] < 0 || task[0] >= shelves.childCount) {
                    batch.LeftoverBoxes.Enqueue(cargo);
                    continue;
                }
                Data_Container shelf = shelves.GetChild(task[0]).GetComponent<Data_Container>();
                if (shelf == null || !ShelfNeedsProduct(manager, task)) {
                    batch.LeftoverBoxes.Enqueue(cargo);
                    continue;
                }
                employee.NetworkboxProductID = cargo.ProductId;
                employee.NetworkboxNumberOfProducts = cargo.Count;
                employee.productAvailableArray = task;
                agent.destination = shelf.standSpot == null ? shelf.transform.position : shelf.standSpot.position;
                employee.state = 3;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Empty boxes are handled before leftovers. With both queues empty the employee is left
        /// unchanged.
        /// </summary>
        private static void StartNextCleanup(NPC_Info employee, Batch batch)
        {
            Cargo cargo = null;
            if (batch.EmptyBoxes.Count > 0) cargo = batch.EmptyBoxes.Dequeue();
            else if (batch.LeftoverBoxes.Count > 0) cargo = batch.LeftoverBoxes.Dequeue();
            if (cargo == null) return;
            batch.ActiveCleanup = cargo;
            employee.NetworkboxProductID = cargo.ProductId;
            employee.NetworkboxNumberOfProducts = cargo.Count;
            employee.state = 5;
        }

        /// <summary>
        /// Replaces the original state-5 handling for the box just used. An emptied box is queued
        /// as empty and a partly used one as a leftover. The employee then restocks with the next
        /// extra or, when none is usable, switches to cleanup.
        /// </summary>
        private static void FinishRestockingBox(NPC_Manager manager, NPC_Info employee, Batch batch)
        {
            Cargo placed = new Cargo { ProductId = employee.boxProductID, Count = employee.boxNumberOfProducts };
            if (placed.Count <= 0) batch.EmptyBoxes.Enqueue(placed);
            else batch.LeftoverBoxes.Enqueue(placed);
            if (TryStartNextRestock(manager, employee, batch)) return;
            batch.CleaningUp = true;
            StartNextCleanup(employee, batch);
        }

        [HarmonyPatch(typeof(NPC_Manager), "UnequipBox")]
        private static class UnequipPatch
        {
            private static bool Prefix(NPC_Manager __instance, NPC_Info __0)
            {
                Batch batch;
                if (!NetworkServer.active || __0 == null || !Batches.TryGetValue(__0, out batch)) return true;
                // Bonus means the unequip is an expected step of the batch: the same role, not
                // dismissed, and state 5 or 33 for storage or state 6 or 30 for a restocker.
                bool bonus = !(__0.employeeDismissed || __0.taskPriority != batch.Role
                    || (batch.Role == Storage && __0.state != 5 && __0.state != 33)
                    || (batch.Role == Restocker && __0.state != 6 && __0.state != 30));
                if (!bonus) { ReleaseExtras(__0, batch); Batches.Remove(__0); return true; }
                if (batch.Role == Restocker) {
                    // A restocker unequipping before cleanup has abandoned the batch, so its
                    // extras are respawned.
                    if (!batch.CleaningUp) { ReleaseExtras(__0, batch); Batches.Remove(__0); return true; }
                    // Once both cleanup queues are empty, the original unequip handles the last
                    // box and the batch ends.
                    if (batch.EmptyBoxes.Count == 0 && batch.LeftoverBoxes.Count == 0) { Batches.Remove(__0); return true; }
                    SendVisual(__0, 6, batch.ActiveCleanup == null ? __0.boxProductID : batch.ActiveCleanup.ProductId);
                    // The decrement keeps VisualCount matching the boxes shown, so ReleaseExtras
                    // skips clearing when only the base box is left.
                    batch.VisualCount--;
                    StartNextCleanup(__0, batch);
                    return false;
                }
                if (batch.Extras.Count == 0) { Batches.Remove(__0); return true; }
                Cargo next = batch.Extras.Dequeue();
                SendVisual(__0, 6, __0.boxProductID);
                batch.VisualCount--;
                __0.NetworkboxProductID = next.ProductId;
                __0.NetworkboxNumberOfProducts = next.Count;
                // The storage employee takes the next extra's contents and returns to state 18
                // instead of unequipping.
                __0.state = 18;
                return false;
            }
        }

        [HarmonyPatch(typeof(NPC_Manager), "DropBoxOnGround")]
        private static class DropPatch
        {
            /// <summary>
            /// Once a box is dropped the stack can't continue, so all extras are respawned as
            /// boxes.
            /// </summary>
            private static void Postfix(NPC_Info __0)
            {
                Batch batch;
                if (NetworkServer.active && __0 != null && Batches.TryGetValue(__0, out batch)) {
                    ReleaseExtras(__0, batch);
                    Batches.Remove(__0);
                }
            }
        }

        [HarmonyPatch(typeof(SaveBehaviour), "SavePersistentValues")]
        private static class SavePatch
        {
            /// <summary>
            /// Batches exist only in memory, so carried cargo is turned into world boxes before
            /// persistent values are written.
            /// </summary>
            private static void Prefix() { if (NetworkServer.active) ReleaseAll(); }
        }

        private static void ReleaseAll()
        {
            // ReleaseExtras does not change Batches, so iterating without a copy is fine here; the
            // dictionary is cleared afterwards.
            foreach (KeyValuePair<NPC_Info, Batch> entry in Batches)
                ReleaseExtras(entry.Key, entry.Value);
            Batches.Clear();
        }

        [HarmonyPatch(typeof(NPC_Info), "UserCode_RpcEquipNPCItem__Int32__Int32")]
        private static class BoxVisualPatch
        {
            /// <summary>
            /// Runs wherever the RPC executes. Codes 6 and 7 replace the original handler. Code 0
            /// for these roles also destroys all stacked children before the original runs.
            /// </summary>
            static bool Prefix(NPC_Info __instance, int __0, int __1)
            {
                if (__0 == 6) { ConsumeVisual(__instance, __1); return false; }
                if (__0 == 7) { AppendExtraVisual(__instance, __1); return false; }
                if (__instance.taskPriority != Restocker && __instance.taskPriority != Storage) return true;
                Transform item = __instance.transform.Find("EquippedItem");
                if (item == null) return true;
                if (__0 == 0) {
                    while (item.childCount > 0) {
                        Transform child = item.GetChild(0);
                        // Object.Destroy is deferred to the end of the frame, so without detaching
                        // first childCount would never drop and the loop would not end.
                        child.SetParent(null, true);
                        UnityEngine.Object.Destroy(child.gameObject);
                    }
                    __instance.instantiatedOBJ = null;
                }
                return true;
            }
            /// <summary>
            /// The extra is a copy of dummyBoxPrefab parented to the base box and named
            /// TripleBoxExtra, the name ConsumeVisual and LayoutExtras look for. Its Canvas is
            /// hidden, its mesh shown, and it is colored and tagged for its product.
            /// </summary>
            static void AppendExtraVisual(NPC_Info employee, int productId)
            {
                Transform item = employee.transform.Find("EquippedItem");
                if (item == null || item.childCount == 0 || employee.dummyBoxPrefab == null) return;
                Transform baseBox = item.GetChild(0);
                Transform extra = UnityEngine.Object.Instantiate(employee.dummyBoxPrefab, baseBox).transform;
                extra.name = "TripleBoxExtra";
                extra.localRotation = Quaternion.identity;
                extra.localScale = Vector3.one;
                Transform canvas = extra.Find("Canvas");
                if (canvas != null) canvas.gameObject.SetActive(false);
                Transform mesh = extra.Find("BoxMesh");
                if (mesh != null) mesh.gameObject.SetActive(true);
                if (ProductListing.Instance != null)
                    ProductListing.Instance.SetBoxColor(extra.gameObject, productId);
                extra.gameObject.AddComponent<BoxVisualProduct>().ProductId = productId;
                LayoutExtras(baseBox);
            }
            static void Postfix(NPC_Info __instance, int __0, int __1)
            {
                // After the base box is equipped with code 1, it is tagged with its product and
                // moved 0.22 along the employee's forward direction.
                if (__0 != 1 || (__instance.taskPriority != Restocker && __instance.taskPriority != Storage) || __instance.instantiatedOBJ == null) return;
                BoxVisualProduct visual = __instance.instantiatedOBJ.GetComponent<BoxVisualProduct>();
                if (visual == null) visual = __instance.instantiatedOBJ.AddComponent<BoxVisualProduct>();
                visual.ProductId = __1;
                __instance.instantiatedOBJ.transform.position += __instance.transform.forward * 0.22f;
            }
            /// <summary>
            /// Removes the first extra whose tag matches the product. If none matches, the first
            /// extra's product and color move onto the base box and that extra is removed, so the
            /// stack still shrinks by one. The stack is then laid out again.
            /// </summary>
            static void ConsumeVisual(NPC_Info employee, int productId)
            {
                Transform item = employee.transform.Find("EquippedItem");
                if (item == null || item.childCount == 0) return;
                Transform baseBox = item.GetChild(0);
                List<Transform> extras = new List<Transform>();
                Transform selected = null;
                for (int i = 0; i < baseBox.childCount; i++) {
                    Transform child = baseBox.GetChild(i);
                    if (child.name != "TripleBoxExtra") continue;
                    extras.Add(child);
                    BoxVisualProduct visual = child.GetComponent<BoxVisualProduct>();
                    if (selected == null && visual != null && visual.ProductId == productId) selected = child;
                }
                if (selected != null) {
                    // Detaching first keeps the destroyed box out of the LayoutExtras count, which
                    // runs in the same frame.
                    selected.SetParent(null, true);
                    UnityEngine.Object.Destroy(selected.gameObject);
                } else if (extras.Count > 0) {
                    Transform source = extras[0];
                    BoxVisualProduct sourceVisual = source.GetComponent<BoxVisualProduct>();
                    if (sourceVisual != null) {
                        BoxVisualProduct baseVisual = baseBox.GetComponent<BoxVisualProduct>();
                        if (baseVisual == null) baseVisual = baseBox.gameObject.AddComponent<BoxVisualProduct>();
                        baseVisual.ProductId = sourceVisual.ProductId;
                        if (ProductListing.Instance != null)
                            ProductListing.Instance.SetBoxColor(baseBox.gameObject, sourceVisual.ProductId);
                    }
                    source.SetParent(null, true);
                    UnityEngine.Object.Destroy(source.gameObject);
                }
                LayoutExtras(baseBox);
                employee.instantiatedOBJ = baseBox.gameObject;
            }
            /// <summary>
            /// The nth extra is placed n × StackStep above the base box in world up, whatever the
            /// base box's rotation. For example, two extras sit at 0.62 and 1.24.
            /// </summary>
            static void LayoutExtras(Transform baseBox)
            {
                int stackIndex = 0;
                for (int i = 0; i < baseBox.childCount; i++) {
                    Transform child = baseBox.GetChild(i);
                    if (child.name != "TripleBoxExtra") continue;
                    stackIndex++;
                    child.localPosition = Vector3.zero;
                    child.localRotation = Quaternion.identity;
                    child.localScale = Vector3.one;
                    child.position = baseBox.position + Vector3.up * (StackStep * stackIndex);
                }
            }
        }
    }
}
