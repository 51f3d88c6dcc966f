/*
 * Dispatches incoming Netcode messages to LightBatAI's RPC methods. A static initializer, run by
 * Unity on load, stores one handler per RPC id in NetworkManager.__rpc_func_table. Netcode later
 * calls the handler stored under the id a message carries, passing the target behaviour and a
 * reader over the payload. Each handler reads the arguments back and marks __rpc_exec_stage so the
 * RPC method runs its body locally instead of sending again. It then calls the method and resets
 * the stage to None, so the next local call sends as usual. Two server RPCs first drop calls from
 * anyone but the object's owner.
 */
using Unity.Netcode;
using UnityEngine;

namespace LightBat
{
    public sealed partial class LightBatAI : EnemyAI
    {
        // Registers the receive handlers of the RPCs in LightBatAI.Drains.cs, whose send stages are written out by hand.
        [RuntimeInitializeOnLoadMethod]
        internal static void InitializeRPCS_LightBatAI()
        {
            // A message reaches a handler only through the key it is stored under, so each key
            // must equal the id its send stage writes; running this again only overwrites the same
            // entries.
            NetworkManager.__rpc_func_table[4034389065u] = __rpc_handler_4034389065;
            NetworkManager.__rpc_func_table[1704042943u] = __rpc_handler_1704042943;
            NetworkManager.__rpc_func_table[291995051u] = __rpc_handler_291995051;
            NetworkManager.__rpc_func_table[340133216u] = __rpc_handler_340133216;
            NetworkManager.__rpc_func_table[4217082881u] = __rpc_handler_4217082881;
            NetworkManager.__rpc_func_table[958969641u] = __rpc_handler_958969641;
            NetworkManager.__rpc_func_table[3499022575u] = __rpc_handler_3499022575;
            NetworkManager.__rpc_func_table[2064685847u] = __rpc_handler_2064685847;
            NetworkManager.__rpc_func_table[1591598730u] = __rpc_handler_1591598730;
        }

        /// <summary>
        /// No ownership check here: a call from any client reaches DrainFlashlightServerRpc.
        /// </summary>
        private static void __rpc_handler_4034389065(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            // Fields must be read in the order and encoding the send stage wrote them, here the
            // reference and then the float duration; any mismatch misreads every later field.
            reader.ReadValueSafe(out NetworkObjectReference flashlightReference, default);
            reader.ReadValueSafe(out float duration, default);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.Server;
            ((LightBatAI)target).DrainFlashlightServerRpc(flashlightReference, duration);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_1704042943(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            // The call is dropped when the sender is not the bat's owner; the error is logged only
            // when the manager's LogLevel is Normal or Developer, and otherwise the call returns
            // silently.
            if (rpcParams.Server.Receive.SenderClientId != target.OwnerClientId)
            {
                if (target.NetworkManager.LogLevel <= LogLevel.Normal)
                    Debug.LogError("Only the owner can invoke a ServerRpc that requires ownership!");
                return;
            }

            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.Server;
            ((LightBatAI)target).CancelActiveDrainServerRpc();
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.None;
        }

        /// <summary>
        /// This ClientRpc has no arguments, so nothing is read; the Execute stage makes
        /// CancelFacilityDrainClientRpc apply on this peer rather than send again.
        /// </summary>
        private static void __rpc_handler_291995051(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.Execute;
            ((LightBatAI)target).CancelFacilityDrainClientRpc();
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_340133216(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out NetworkObjectReference flashlightReference, default);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.Execute;
            ((LightBatAI)target).FinishFlashlightDrainClientRpc(flashlightReference);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_4217082881(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            if (rpcParams.Server.Receive.SenderClientId != target.OwnerClientId)
            {
                if (target.NetworkManager.LogLevel <= LogLevel.Normal)
                    Debug.LogError("Only the owner can invoke a ServerRpc that requires ownership!");
                return;
            }

            // The owner check runs before the payload is read, so a rejected call never touches
            // the reader.
            reader.ReadValueSafe(out NetworkObjectReference lampReference, default);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.Server;
            ((LightBatAI)target).DrainItemLampServerRpc(lampReference);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_958969641(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out NetworkObjectReference lampReference, default);
            reader.ReadValueSafe(out float charge, default);
            // The int comes after the float and is read bit-packed, so the send stage must write
            // it with the matching bit packer at that position; ReadValueSafe would expect a
            // fixed-width int.
            ByteUnpacker.ReadValueBitPacked(reader, out int scrapValue);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.Execute;
            ((LightBatAI)target).ApplyItemLampDrainClientRpc(lampReference, charge, scrapValue);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_3499022575(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out NetworkObjectReference lampReference, default);
            // Same layout rule: the reference first, then a bit-packed int.
            ByteUnpacker.ReadValueBitPacked(reader, out int dischargedValue);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.Execute;
            ((LightBatAI)target).FinishItemLampDrainClientRpc(lampReference, dischargedValue);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_2064685847(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            // Any sender is accepted here, and the client counterpart below reads the same single
            // bool.
            reader.ReadValueSafe(out bool attached, default);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.Server;
            ((LightBatAI)target).SetAttachedAnimationServerRpc(attached);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_1591598730(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out bool attached, default);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.Execute;
            ((LightBatAI)target).SetAttachedAnimationClientRpc(attached);
            ((LightBatAI)target).__rpc_exec_stage = __RpcExecStage.None;
        }
    }
}
