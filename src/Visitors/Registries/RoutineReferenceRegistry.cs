/*
 * Collects call-operation data and virtual routine references grouped by a signature string, and
 * on CompleteAll looks each signature up through CaldetecBuilder.GetDefinedRoutine, rewriting the
 * stored routine id on each item to that routine's Id. Two private nested singletons each own one
 * signature-to-list map, and the outer singleton only forwards adds, completion and cleaning to
 * them. Items are held by reference, so completion changes the same objects the callers passed in.
 * Signatures for which no routine is returned are logged at debug level and their items left as
 * they are.
 */
using PeltaRo.Converters;
using PeltaRo.Logging;
using PeltaRo.Model;

namespace PeltaRo.Visitors.Registries;

internal class RoutineReferenceRegistry
{
    /// <summary>
    /// Keeps every added item in its signature's list in add order, duplicates included.
    /// </summary>
    private class CallOperationDataRegistry
    {
        private static readonly CallOperationDataRegistry _instance = new();
        private readonly Dictionary<string, List<CallOperationData>> _callOperationsByVdbSignature = new();

        private CallOperationDataRegistry() { }

        public static CallOperationDataRegistry Instance => _instance;

        public void AddCallOperationData(string vdbSignature, CallOperationData callOperationData)
        {
            // Null or empty signatures and null data are dropped without logging.
            if (string.IsNullOrEmpty(vdbSignature) || callOperationData == null)
                return;

            if (!_callOperationsByVdbSignature.TryGetValue(vdbSignature, out var list))
            {
                list = new List<CallOperationData>();
                _callOperationsByVdbSignature[vdbSignature] = list;
            }

            list.Add(callOperationData);
        }

        /// <summary>
        /// A known signature returns the live list, so later adds appear in it; an unknown one
        /// gives an empty array, and a null signature throws ArgumentNullException from the
        /// dictionary.
        /// </summary>
        public IReadOnlyList<CallOperationData> GetCallOperationDataList(string vdbSignature)
        {
            if (_callOperationsByVdbSignature.TryGetValue(vdbSignature, out var list))
                return list;
            return Array.Empty<CallOperationData>();
        }

        /// <summary>
        /// Flattens the lists lazily, one signature after another; an add while this is enumerated
        /// changes a list or the map and makes enumeration throw.
        /// </summary>
        public IEnumerable<CallOperationData> AllCallOperationData
        {
            get
            {
                foreach (var list in _callOperationsByVdbSignature.Values)
                    foreach (var data in list)
                        yield return data;
            }
        }
        public IEnumerable<string> VdbSignatures => _callOperationsByVdbSignature.Keys;

        public void Clean()
        {
            _callOperationsByVdbSignature.Clear();
        }
        
        /// <summary>
        /// For each signature with a routine, every item whose CalledRoutineId differs from the
        /// routine's Id is logged and overwritten; matching items are untouched. E.g. three items
        /// under one signature, two holding another id, give two log entries and two writes.
        /// </summary>
        public void CompleteCallOperationData()
        {
            foreach (var kvp in _callOperationsByVdbSignature)
            {
                var vdbSignature = kvp.Key;
                var callOperationDataList = kvp.Value;

                var routine = CaldetecBuilder.GetDefinedRoutine(vdbSignature);
                if (routine != null)
                {
                    foreach (var data in callOperationDataList)
                    {
                        if (data.CalledRoutineId != routine.Id)
                        {
                            LogManager.Instance.Log(
                                new Message(Severity.Debug, "Need_to_update_called_routine_id_for", vdbSignature));
                            data.CalledRoutineId = routine.Id;
                        }
                    }
                }
                else
                {
                    LogManager.Instance.Log(new Message(Severity.Debug, "No_routine_for_signature", vdbSignature));
                }
            }
        }    }

    /// <summary>
    /// Same layout and rules as CallOperationDataRegistry, but for VirtualRoutineReference items.
    /// </summary>
    private class VirtualRoutineReferenceRegistry
    {
        private static readonly VirtualRoutineReferenceRegistry _instance = new();
        private readonly Dictionary<string, List<VirtualRoutineReference>> _referencesBySignature = new();

        private VirtualRoutineReferenceRegistry() { }

        public static VirtualRoutineReferenceRegistry Instance => _instance;

        public void AddVirtualRoutineReference(string vdbSignature, VirtualRoutineReference reference)
        {
            if (string.IsNullOrEmpty(vdbSignature) || reference == null)
                return;

            if (!_referencesBySignature.TryGetValue(vdbSignature, out var list))
            {
                list = new List<VirtualRoutineReference>();
                _referencesBySignature[vdbSignature] = list;
            }

            list.Add(reference);
        }

        public IReadOnlyList<VirtualRoutineReference> GetVirtualRoutineReferences(string vdbSignature)
        {
            if (_referencesBySignature.TryGetValue(vdbSignature, out var list))
                return list;
            return Array.Empty<VirtualRoutineReference>();
        }

        public IEnumerable<VirtualRoutineReference> VirtualRoutineReferences
        {
            get
            {
                foreach (var list in _referencesBySignature.Values)
                    foreach (var reference in list)
                        yield return reference;
            }
        }
        public IEnumerable<string> VdbSignatures => _referencesBySignature.Keys;

        public void Clean()
        {
            _referencesBySignature.Clear();
        }

        public void CompleteReferences()
        {
            foreach (var kvp in _referencesBySignature)
            {
                var vdbSignature = kvp.Key;
                var referenceList = kvp.Value;

                var routine = CaldetecBuilder.GetDefinedRoutine(vdbSignature);
                if (routine != null)
                {
                    foreach (var reference in referenceList)
                    {
                        // The routine Id is compared and stored in its ToString form because
                        // ReferenceId is a string; e.g. a routine whose Id prints as 42 leaves a
                        // reference holding "42" alone and rewrites any other value.
                        if (reference.ReferenceId != routine.Id.ToString())
                        {
                            LogManager.Instance.Log(new Message(Severity.Debug, "Need_to_update_reference_id_for",
                                vdbSignature));
                            reference.ReferenceId = routine.Id.ToString();
                        }
                    }
                }
                else
                {
                    LogManager.Instance.Log(new Message(Severity.Debug, "No_routine_for_signature", vdbSignature));
                }
            }
        }
    }
    
    /// <summary>
    /// Both fields point at the nested singletons, so the stored items are shared process-wide, not
    /// per instance.
    /// </summary>
    private readonly CallOperationDataRegistry _callOperationDataRegistry = CallOperationDataRegistry.Instance;
    
    private readonly VirtualRoutineReferenceRegistry _virtualRoutineReferenceRegistry = VirtualRoutineReferenceRegistry.Instance;

    private RoutineReferenceRegistry() { }

    public static RoutineReferenceRegistry Instance => _instance;

    private static readonly RoutineReferenceRegistry _instance = new();

    public void AddCallOperationData(string vdbSignature, CallOperationData callOperationData)
    {
        _callOperationDataRegistry.AddCallOperationData(vdbSignature, callOperationData);
    }

    public void AddVirtualRoutineReference(string vdbSignature, VirtualRoutineReference reference)
    {
        _virtualRoutineReferenceRegistry.AddVirtualRoutineReference(vdbSignature, reference);
    }

    /// <summary>
    /// Virtual references are completed before call data; the passes read separate maps, and each
    /// looks its routines up on its own.
    /// </summary>
    public void CompleteAll()
    {
        _virtualRoutineReferenceRegistry.CompleteReferences();
        _callOperationDataRegistry.CompleteCallOperationData();
    }

    /// <summary>
    /// Empties both maps; the nested singletons remain, so later adds start from new lists.
    /// </summary>
    public void Clean()
    {
        _virtualRoutineReferenceRegistry.Clean();
        _callOperationDataRegistry.Clean();
    }
}
