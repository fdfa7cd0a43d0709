/*
 * Decides whether a jointed body's skin colliders may take their current pose. Each skin part is
 * tested against colliders on the terrain layers, against an optional protected volume, and
 * against a height limit above the body's origin, and index-paired parts are tested against each
 * other. Per-leg, per-rib, per-arm and whole-body entry points share one part test and one pair
 * scan, stopping at the first failure and recording a reason in LastFailure and the offending
 * collider in BlockingCollider. Queries counts the exact penetration tests across all calls, and
 * the shallow-contact counters are never reset here.
 */
using System.Collections.Generic;
using System;
using Obruchnik.Runtime;
using UnityEngine;

namespace Obruchnik.Technical;
public sealed class ObruchnikTerrainSkinGuard:MonoBehaviour{
	public MeshCollider[]skin;
	public MeshCollider protectedVolume;
	/// <summary>
	/// Pairs are read by index, so selfB must be at least as long as selfA; each selfA[i] is only
	/// ever tested against selfB[i].
	/// </summary>
	public MeshCollider[]selfA,selfB;
	public long Queries{get;private set;}
	public float MaxPenetration{get;private set;}
	public string LastFailure{get;private set;}
	internal Collider BlockingCollider{get;set;}
	internal LayerMask PursuitSupportMask;
	internal LayerMask TurningSupportMask;
	internal ObruchnikAuthoredLocomotion Locomotion{get;set;}
	internal int ShallowLegContacts{get;private set;}
	internal float MaxShallowLegDepth{get;private set;}
	/// <summary>
	/// Only near-vertical contacts count here (|normal.y| ≤ 0.3, such as a wall), only on rib parts
	/// and only when Locomotion accepts the other collider. Feet and ankles may sink up to 6 mm, a
	/// SupportMiddle part 1.5 mm unless FurnitureFold is set, and every other part 0. PartClear
	/// only calls this for depths above 0.5 mm, so a limit of 0 always rejects.
	/// </summary>
	internal bool AllowsShallowLegContact(MeshCollider part,Collider other,Vector3 normal,float depth){
		if(!(Locomotion&&part.name.Contains("_Rib")&&Mathf.Abs(normal.y)<=.3f&&Locomotion.AllowsShallowLegContact(other)&&
			depth<=(FootOrAnkle(part)?.006f:Locomotion.FurnitureFold||!part.name.EndsWith("_SupportMiddle",StringComparison.Ordinal)?0:.0015f)))return false;
		ShallowLegContacts++;MaxShallowLegDepth=Mathf.Max(MaxShallowLegDepth,depth);return true;}
	public LayerMask terrainMask=1<<18;
	[NonSerialized]public bool calculatedBounds;
	[NonSerialized]public Rigidbody ignoredBody;
	/// <summary>
	/// Holds up to 64 broad-phase hits per part; a full buffer is treated as a failure because hits
	/// may have been dropped.
	/// </summary>
	readonly Collider[]nearby=new Collider[64];
	static readonly string[]armTags={"_Arm_RearRight_","_Arm_RearLeft_","_Arm_FrontLeft_","_Arm_FrontRight_"};
	static readonly string[]ribTags={"_Rib1_","_Rib2_","_Rib3_","_Rib4_"};
	/// <summary>
	/// With calculatedBounds set, bounds come from the part's captured rigid pose instead of the
	/// collider's cached bounds.
	/// </summary>
	Bounds BoundsOf(MeshCollider c)=>calculatedBounds?ObruchnikMotionGuard.PartBounds(c,ObruchnikRigidPose.Capture(c)):c.bounds;
	readonly Collider[]poseNearby=new Collider[512];
	readonly Bounds[]poseNearbyBounds=new Bounds[512];
	readonly Dictionary<MeshCollider,Bounds>poseSkinBounds=new();
	ObruchnikContactSweep fittingClearance;
	internal void WarmFitting(MeshCollider source){fittingClearance??=new();fittingClearance.Warm(source);}
	void OnDestroy(){fittingClearance?.Dispose();}
	/// <summary>
	/// The uint cast sends negative indices to the fallback as well, so leg 4 gives "_Rib5_" and
	/// leg -1 gives "_Rib0_".
	/// </summary>
	static string RibTag(int leg)=>(uint)leg<(uint)ribTags.Length?ribTags[leg]:"_Rib" + (leg+1)+"_";
	/// <summary>
	/// Only rib SupportUpper parts may sink 55 mm into the protected volume; every other part is
	/// allowed 0.03 mm.
	/// </summary>
	internal static float ProtectedTolerance(MeshCollider part)=>!part.name.Contains("_Rib")||!part.name.EndsWith("_SupportUpper",StringComparison.Ordinal)?.00003f:.055f;
	internal static bool FootOrAnkle(MeshCollider part)=>part.name.EndsWith("_FootCarrier",StringComparison.Ordinal)||part.name.EndsWith("_SupportLower",StringComparison.Ordinal);
	/// <summary>
	/// OverlapBox pads each half-extent by 3 mm; an empty terrain mask skips the query and leaves
	/// only the protected-volume and height checks.
	/// </summary>
	bool PartClear(MeshCollider c,bool stationaryOwnership=false){var bounds=BoundsOf(c);int n=terrainMask.value==0?0:Physics.OverlapBoxNonAlloc(bounds.center,bounds.extents+Vector3.one*.003f,nearby,Quaternion.identity,terrainMask,QueryTriggerInteraction.Ignore);
		if(n==nearby.Length){LastFailure="query-buffer-full";return false;}return PartClear(c,bounds,nearby,n,stationaryOwnership);}
	/// <summary>
	/// When candidateBounds is given, it must be filled at the same indices as candidates, so cheap
	/// AABB rejection can run before ComputePenetration.
	/// </summary>
	bool PartClear(MeshCollider c,Bounds bounds,Collider[]candidates,int count,bool stationaryOwnership,Bounds[]candidateBounds=null){
		bool pursuit=PursuitSupportMask.value!=0 && (c.name.Contains("_Arm_") || c.name.Contains("_Rib"));
		// Bounds.Expand grows the size, so each face moves out by 3 mm, matching the 3 mm padding
		// of the broad-phase box.
		var expanded=bounds;expanded.Expand(.006f);
		for(int k=0;k<count;k++){
			if(candidateBounds!=null&&!expanded.Intersects(candidateBounds[k]))continue;
			var support=candidates[k];
			// Colliders on the part's own rigidbody or on ignoredBody never block it.
			if(c.attachedRigidbody&&support.attachedRigidbody==c.attachedRigidbody)continue;
			if(ignoredBody&&support.attachedRigidbody==ignoredBody)continue;
			Queries++;
			if(!Physics.ComputePenetration(c,c.transform.position,c.transform.rotation,support,support.transform.position,support.transform.rotation,out var normal,out var depth)||depth<=.0005f)continue;
			// The player is ignored during pursuit for arm and rib parts, and for every part
			// during stationary ownership.
			if((pursuit||stationaryOwnership)&&ObruchnikDamageBoundary.Player(support)){continue;}
			if(!stationaryOwnership&&AllowsShallowLegContact(c,support,normal,depth))continue;
			// Support pursuit lets legs rest shallowly on static upward-facing support surfaces.
			if(pursuit && c.name.Contains("_Rib") && support.attachedRigidbody==null && (PursuitSupportMask.value&(1<<support.gameObject.layer))!=0 && normal.y>.85f && depth<=.025f) continue;
			// Feet may rest on static turning supports that do not rise above the body's origin.
			if((TurningSupportMask.value&(1<<support.gameObject.layer))!=0 && FootOrAnkle(c)&&support.attachedRigidbody==null && normal.y>.85f && depth<=.025f){
				// Only terrain whose top is at most 4 cm above the origin is passable; taller
				// turning supports fall through to the failure below.
				var supportBounds=support.bounds;if(supportBounds.max.y<=transform.position.y+.04f)continue;
			}
			// The first blocking contact ends the scan, so MaxPenetration only grows with depths
			// that caused failures.
			MaxPenetration=Mathf.Max(MaxPenetration,depth);BlockingCollider=support;LastFailure=c.name+" vs "+support.name+" parent="+support.transform.parent?.name+" depth="+depth.ToString("G9");return false;
		}Queries++;
		// Contact down to the authored material's depth is solid material, not an actor clipping into terrain.
		// Deeper embedding and terrain above every limb remain rejected.
		if(protectedVolume&&Physics.ComputePenetration(c,c.transform.position,c.transform.rotation,protectedVolume,protectedVolume.transform.position,protectedVolume.transform.rotation,out var protectedNormal,out var protectedDepth)&&protectedDepth>ProtectedTolerance(c)){LastFailure="protected-volume:"+c.name+" depth="+protectedDepth.ToString("F3");return false;}
		// Terrain checks passed; the part still fails if its bounds reach more than about 2.95
		// units above the body's origin.
		if(bounds.max.y-transform.position.y>2.95002f){LastFailure="height:"+c.name;return false;}return true;}
	/// <summary>
	/// Unlike RibClear, this indexes the tag arrays directly, so i must be 0 to 3, and it tests
	/// both the rib and arm parts of that leg.
	/// </summary>
	public bool ClearLeg(int i){Physics.SyncTransforms();LastFailure=null;BlockingCollider=null;string t=ribTags[i]; string arm=armTags[i];foreach(var c in skin)if(c.name.Contains(t)||c.name.Contains(arm))if(!PartClear(c))return false;return true;}
	public bool RibClear(int i){Physics.SyncTransforms();LastFailure=null;BlockingCollider=null;string t=RibTag(i);foreach(var c in skin)if(c.name.Contains(t)&&!PartClear(c))return false;return true;}
	/// <summary>
	/// Skips Physics.SyncTransforms, so transforms must already be synced, and it adds the
	/// rib-to-rib pair test.
	/// </summary>
	internal bool CapsuleRibClear(int leg){LastFailure=null;BlockingCollider=null;string t=RibTag(leg);foreach(var c in skin)if(c.name.Contains(t)&&!PartClear(c))return false;return RibPairClear(leg);}
	public bool RibSelfClear(int leg)=>RibSelfClear(leg,.0001f);
	public bool RibSelfClear(int leg,float tolerance){Physics.SyncTransforms();if(selfA==null)return true;string t=RibTag(leg);
		for(int i=0;i<selfA.Length;i++){var a=selfA[i];var b=selfB[i];if((a.name.Contains(t)||b.name.Contains(t))&&BoundsOf(a).Intersects(BoundsOf(b))){Queries++;if(Physics.ComputePenetration(a,a.transform.position,a.transform.rotation,b,b.transform.position,b.transform.rotation,out var n,out var d)&&d>tolerance){LastFailure="self:"+a.name+" / "+b.name;return false;}}}return true;}
	/// <summary>
	/// A negative leg tests every pair touching any rib. Expanding by margin*2 widens each face by
	/// margin before the sweep-based clearance test runs.
	/// </summary>
	public bool RibSelfClearance(int leg,float margin){Physics.SyncTransforms();if(selfA==null)return true;string tag=leg<0?null:RibTag(leg);
		for(int i=0;i<selfA.Length;i++){var a=selfA[i];var b=selfB[i];bool pair=leg<0?a.name.Contains("_Rib")||b.name.Contains("_Rib"):a.name.Contains(tag)||b.name.Contains(tag);if(!pair)continue;var expanded=BoundsOf(a);expanded.Expand(margin*2);if(!expanded.Intersects(BoundsOf(b)))continue;
			fittingClearance??=new();Queries++;if(!fittingClearance.HasClearance(a,ObruchnikRigidPose.Capture(a),b,ObruchnikRigidPose.Capture(b),margin)){LastFailure="rib-clearance:"+a.name+" / "+b.name;return false;}}return true;}
	/// <summary>
	/// Reports the first pair that joins two different ribs and penetrates more than 0.1 mm; ribs
	/// outside the four tags are never reported.
	/// </summary>
	public bool RibConflict(out int first,out int second){Physics.SyncTransforms();first=second=-1;if(selfA==null)return false;
		for(int i=0;i<selfA.Length;i++){var a=selfA[i];var b=selfB[i];int x=RibIndex(a.name),y=RibIndex(b.name);if(x<0||y<0||x==y)continue;if(BoundsOf(a).Intersects(BoundsOf(b))&&Physics.ComputePenetration(a,a.transform.position,a.transform.rotation,b,b.transform.position,b.transform.rotation,out _,out var d)&&d>.0001f){first=x;second=y;return true;}}return false;}
	static int RibIndex(string name){for(int i=0;i<ribTags.Length;i++)if(name.Contains(ribTags[i]))return i;return -1;}
	public bool RibPairClear(int leg){if(selfA==null)return true;string t=RibTag(leg);
		for(int i=0;i<selfA.Length;i++){var a=selfA[i];var b=selfB[i];string n=a.name;if(!n.Contains("_Rib"))continue;string o=b.name;if(!o.Contains("_Rib"))continue;if(!n.Contains(t)&&!o.Contains(t))continue;if(BoundsOf(a).Intersects(BoundsOf(b))){Queries++;if(Physics.ComputePenetration(a,a.transform.position,a.transform.rotation,b,b.transform.position,b.transform.rotation,out var nn,out var dd)&&dd>.0001f){LastFailure="self:"+a.name+" / "+b.name;return false;}}}return true;}
	public bool SelfClear()=>SelfClear(.0001f);
	public bool SelfClear(float ribTolerance)=>SelfClear(ribTolerance,null);
	/// <summary>
	/// Cached bounds, when supplied, replace per-part bounds computation, and pairs involving a rib
	/// use ribTolerance instead of 0.1 mm.
	/// </summary>
	bool SelfClear(float ribTolerance,Dictionary<MeshCollider,Bounds>bounds){Bounds PartBounds(MeshCollider part)=>bounds!=null&&bounds.TryGetValue(part,out var cached)?cached:BoundsOf(part);if(selfA==null)return true;
		for(int i=0;i<selfA.Length;i++){var a=selfA[i];var b=selfB[i];if(PartBounds(a).Intersects(PartBounds(b))){Queries++;if(Physics.ComputePenetration(a,a.transform.position,a.transform.rotation,b,b.transform.position,b.transform.rotation,out var n,out var d)){float tolerance=a.name.Contains("_Rib")||b.name.Contains("_Rib")?ribTolerance:.0001f;if(d>tolerance){LastFailure="self:"+a.name+" / "+b.name;return false;}}}}return true;}
	public bool ArmSelfClear(int arm){if(selfA==null)return true;string t=armTags[arm];
		for(int i=0;i<selfA.Length;i++){var a=selfA[i];var b=selfB[i];if((a.name.Contains(t)||b.name.Contains(t))&&BoundsOf(a).Intersects(BoundsOf(b))){Queries++;if(Physics.ComputePenetration(a,a.transform.position,a.transform.rotation,b,b.transform.position,b.transform.rotation,out var n,out var d)&&d>.0001f){LastFailure="self:"+a.name+" / "+b.name;return false;}}}return true;}
	internal bool StationaryOwnershipClear(){Physics.SyncTransforms();LastFailure=null;BlockingCollider=null;
		foreach(var c in skin)if(!PartClear(c,true))return false;return SelfClear(.0001f);}
	/// <summary>
	/// Runs one broad-phase query over the union of all skin bounds instead of one query per part,
	/// caching part and candidate bounds for the per-part and self tests.
	/// </summary>
	internal bool ClearSupportPose(){
		Physics.SyncTransforms();LastFailure=null;BlockingCollider=null;
		if(skin.Length==0)return true;
		poseSkinBounds.Clear();var support=BoundsOf(skin[0]);
		foreach(var part in skin){var bounds=BoundsOf(part);poseSkinBounds[part]=bounds;support.Encapsulate(bounds);}
		// Up to 512 hits are kept; reaching that count fails the pose for the same reason as the
		// per-part buffer.
		int n=terrainMask.value==0?0:Physics.OverlapBoxNonAlloc(support.center,support.extents+Vector3.one*.003f,poseNearby,Quaternion.identity,terrainMask,QueryTriggerInteraction.Ignore);
		if(n==poseNearby.Length){LastFailure="support-pose-query-buffer-full";return false;}
		for(int i=0;i<n;i++)poseNearbyBounds[i]=poseNearby[i].bounds;
		foreach(var part in skin)if(!PartClear(part,poseSkinBounds[part],poseNearby,n,false,poseNearbyBounds))return false;
		return SelfClear(.0001f,poseSkinBounds);
	}
	public bool Clear()=>Clear(.0001f);
	/// <summary>
	/// Runs terrain tests on every part before any self-collision test, so a terrain failure's
	/// LastFailure takes precedence.
	/// </summary>
	public bool Clear(float ribTolerance){Physics.SyncTransforms();LastFailure=null;BlockingCollider=null;foreach(var c in skin)if(!PartClear(c,false))return false;return SelfClear(ribTolerance);}
}
