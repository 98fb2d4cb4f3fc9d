using System;
using UnityEngine;
using Xunit;

// Harmony patches and the plug-in's batches are process-wide, so every test stays in this one
// class, which xunit runs one test at a time, each on a fresh store.
public sealed class TripleBoxEmployeesPluginTests : IDisposable
{
    private readonly Store store = new Store();

    public void Dispose()
    {
        store.Dispose();
    }

    [Fact]
    public void LoadingPatchesTheGameAndUnloadingRemovesThePatches()
    {
        NPC_Info employee = store.AddEmployee(3, 0, 0f);
        employee.RpcEquipNPCItem(1, 1);
        employee.RpcEquipNPCItem(7, 2);
        Assert.Equal(2, Store.BoxesShown(employee));
        UnityEngine.Object.Destroy(store.Plugin);
        // Unpatched, the game treats item 7 as no item at all.
        employee.RpcEquipNPCItem(7, 2);
        Assert.Equal(0, Store.BoxesShown(employee));
    }
}
