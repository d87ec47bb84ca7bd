/*
 * Serves scopes and per-file semantics for one snapshot, reading them from the repository on first
 * request and keeping them in two bounded least-recently-used caches. Both lookups check the cache
 * under a lock, read from the repository outside it, then store the result, including a null
 * result, so a repeated miss does not reach the repository again. Release empties both caches.
 */
using System; using System.Collections.Generic; using System.Threading; using TalnoLor.HdlEngine.Symbols; namespace TalnoLor.Snapshots { internal sealed class SnapshotIndexProvider:ISnapshotIndexProvider {
/// <summary>
/// Cache values are nullable so that a repository miss is stored as a negative entry; the limits
/// count entries, not memory.
/// </summary>
public const int MaxScopes=256; public const int MaxSemantics=64; private readonly AnalysisSnapshotRepository _repository;private readonly long _snapshotId;private readonly HashSet<string> _semanticPaths;private readonly long? _analysisVersion;private readonly object _lock=new object();private readonly LruCache<string,HdlScope?> _scopes=new LruCache<string,HdlScope?>(MaxScopes);private readonly LruCache<string,RtlProjectFileSemantics?> _semantics=new LruCache<string,RtlProjectFileSemantics?>(MaxSemantics);
public SnapshotIndexProvider(AnalysisSnapshotRepository repository,long snapshotId,IEnumerable<string> semanticPaths,long? analysisVersion=null){_repository=repository;_snapshotId=snapshotId;_semanticPaths=new HashSet<string>(semanticPaths,StringComparer.OrdinalIgnoreCase);_analysisVersion=analysisVersion;}
public long SnapshotId=>_snapshotId;public int LoadedScopes{get{lock(_lock)return _scopes.Count;}}public int LoadedSemantics{get{lock(_lock)return _semantics.Count;}}public IReadOnlyCollection<string>SemanticPaths=>_semanticPaths;
/// <summary>
/// The repository read runs outside the lock, so two concurrent misses for one key can both read,
/// and the later Put replaces the earlier entry.
/// </summary>
public bool TryGetScope(RtlProjectModuleDefinition definition,out HdlScope scope){string key=AnalysisSnapshotRepository.DefinitionKey(definition);lock(_lock)if(_scopes.TryGet(key,out HdlScope? cached)){scope=cached!;return scope!=null;}HdlScope? read=_repository.ReadScope(_snapshotId,key);lock(_lock)_scopes.Put(key,read);scope=read!;return scope!=null;}
public bool TryGetFileSemantics(string normalizedPath,out RtlProjectFileSemantics semantics){semantics=default;
 // Paths outside the set given at construction fail at once, with no cache entry and no repository
 // read.
 if(!_semanticPaths.Contains(normalizedPath))
 return false;
 lock (_lock)
 {
  if (_semantics.TryGet(normalizedPath, out RtlProjectFileSemantics? value))
   {
     // A cached null records an earlier read that found nothing.
     if (value == null)
       return false;
       semantics = value;
        return true;
   }
 }

RtlProjectFileSemantics? read = _repository.ReadSemantics(_snapshotId, normalizedPath, _analysisVersion);
lock(_lock)
 _semantics.Put(normalizedPath,read);
 if(read==null)
 return false;
semantics=read;
return true;
 }
/// <summary>
/// The provider stays usable afterwards, and later lookups reload from the repository.
/// </summary>
public void Release(){lock(_lock){_scopes.Clear();_semantics.Clear();}}
/// <summary>
/// The most recent entry sits at the list head. Put adds at the head and evicts from the tail, so
/// with capacity 2, putting A and B, getting A, then putting C drops B. String keys compare
/// case-insensitively.
/// </summary>
internal sealed class LruCache<TKey,TValue> where TKey:notnull{private readonly int _capacity;private readonly LinkedList<(TKey key,TValue value)>_order=new LinkedList<(TKey key,TValue value)>();private readonly Dictionary<TKey,LinkedListNode<(TKey key,TValue value)>>_map;public LruCache(int capacity){_capacity=Math.Max(1,capacity);_map=new Dictionary<TKey,LinkedListNode<(TKey key,TValue value)>>(typeof(TKey)==typeof(string)?(IEqualityComparer<TKey>)(object)StringComparer.OrdinalIgnoreCase:null);}public int Count=>_map.Count;public bool TryGet(TKey key,out TValue value){if(_map.TryGetValue(key,out LinkedListNode<(TKey key,TValue value)>? node)){_order.Remove(node);_order.AddFirst(node);value=node.Value.value;return true;}value=default!;return false;}public void Put(TKey key,TValue value){if(_map.TryGetValue(key,out LinkedListNode<(TKey key,TValue value)>? old)){_order.Remove(old);_map.Remove(key);}LinkedListNode<(TKey key,TValue value)>node=new LinkedListNode<(TKey key,TValue value)>((key,value));_order.AddFirst(node);_map[key]=node;while(_map.Count>_capacity){LinkedListNode<(TKey key,TValue value)> last=_order.Last!;_order.RemoveLast();_map.Remove(last.Value.key);}}public void Clear(){_map.Clear();_order.Clear();}}}}
