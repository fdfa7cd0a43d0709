/*
 * Blends a jointed rig between an entry or standing pose and a folded pose, then moves bound Unity
 * transforms to match. Configure builds the folded pose from the source nodes with fixed
 * joint-angle overrides, and seeds both the entry and standing poses from the source's native
 * world matrices. Set fold, recovering and headNod before calling Apply, which composes world
 * matrices, pins the four feet to the lower-leg tips, writes the bones and records the largest
 * foot gap.
 */
using System;
using UnityEngine;

namespace Obruchnik.Technical;

public sealed class ObruchnikPhysicalRig:MonoBehaviour
{
	[Serializable] public struct Pose { public Vector3 p; public Quaternion q; }
	public ObruchnikTerrainRig source;
	public Pose[] entry,standing,folded;
	public Quaternion[] entryFeet,standingFeet,foldedFeet;
	public float fold,headNod;
	public bool recovering;
	Matrix4x4[] world;
	readonly Matrix4x4[] footMatrices=new Matrix4x4[4];
	public Matrix4x4[] World=>world;
	public float MaximumJointGap{get;private set;}
	/// <summary>
	/// Euler components are in radians, and the product applies the X rotation first, then Y, then
	/// Z.
	/// </summary>
	static Quaternion Q(Vector3 e)=>
		Quaternion.AngleAxis(e.z*Mathf.Rad2Deg,Vector3.forward)*
		Quaternion.AngleAxis(e.y*Mathf.Rad2Deg,Vector3.up)*
		Quaternion.AngleAxis(e.x*Mathf.Rad2Deg,Vector3.right);
	public void Configure()
	{
		int n=source.nodes.Length;
		folded=new Pose[n];entry=new Pose[n];standing=new Pose[n];
		for(int i=0;i<n;i++)
		{
			var node=source.nodes[i];
			var euler=node.euler;
			var position=node.position;
			if(i==source.bodyNode)position.z=-1.05f;
			if(node.name.EndsWith(".SupportUpper"))euler.y=80*Mathf.Deg2Rad;
			if(node.name.EndsWith(".SupportMiddle"))euler.y=-155*Mathf.Deg2Rad;
			if(node.name.EndsWith(".SupportLower"))euler.y=155*Mathf.Deg2Rad;
			// Resets the euler to the node's own value, undoing any support override matched
			// above.
			if(node.name.EndsWith(".HipYaw.Rotor")){euler=node.euler;}
			if(node.name.StartsWith("Arm.")&&node.name.EndsWith(".Pitch")){euler.x=0;euler.y=80*Mathf.Deg2Rad;}
			if(node.name.StartsWith("Arm.")&&node.name.EndsWith(".Middle"))euler.y=-175*Mathf.Deg2Rad;
			if(node.name.StartsWith("Arm.")&&node.name.EndsWith(".Distal"))euler.y=175*Mathf.Deg2Rad;
			if(node.name.StartsWith("Arm.")&&node.name.EndsWith(".Slider"))position.x=0.715250f;
			folded[i] =new Pose{ p=position,q=Q(euler)};
		}
		// Entry and standing start identical, so recovering changes nothing until Capture records
		// a different standing pose.
		Capture(source.NativeWorld,false);Capture(source.NativeWorld,true);
		foldedFeet=new Quaternion[4];
		for(int i=0;i<4;i++)foldedFeet[i]=source.NativeWorld[source.legs[i].foot].rotation;
	}
	public void Capture(Matrix4x4[] matrices,bool stand=false)
	{
		var t=stand?standing:entry;
		var f=new Quaternion[4];
		for(int i=0;i<t.Length;i++)
		{
			int p=source.nodes[i].parent;
			// Gets the local pose by removing the parent's world matrix; root nodes keep their
			// matrix unchanged.
			Matrix4x4 local=p<0?matrices[i]:matrices[p].inverse*matrices[i];
			t[i]=new Pose{ p=local.GetColumn(3),q=local.rotation};
		}
		for(int i=0;i<4;i++)f[i]=matrices[source.legs[i].foot].rotation;
		if(stand)standingFeet=f;else entryFeet=f;
	}
	bool[] footBranch;
	public void Apply()
	{
		int n=source.nodes.Length;
		// The buffers are reallocated only when the node count changes.
		if(world==null||world.Length!=n){world=new Matrix4x4[n];footBranch=new bool[n];}
		var start=recovering?standing:entry;
		// A fold of 1.4 clamps to 1 and gives the pure folded pose, while 0.25 moves a quarter of
		// the way from the start pose.
		float f=Mathf.Clamp01(fold);
		// Assumes each parent index is below its child's, so world[pi] is filled before it is
		// used.
		for(int i=0;i<n;i++)
		{
			var p=Vector3.Lerp(start[i].p,folded[i] .p,f);
			var q=Quaternion.Slerp(start[i].q,folded[i] .q,f);
			if(source.nodes[i].name=="Face.Head")q*=Quaternion.AngleAxis(headNod,Vector3.up);
			int pi=source.nodes[i].parent;
			Matrix4x4 local=Matrix4x4.TRS(p,q,Vector3.one);
			world[i]=pi<0?local:world[pi]*local;
			footBranch[i]=false;
		}
		for(int i=0;i<4;i++)
		{
			var leg=source.legs[i];
			// The foot target is the point lengths.z along the lower segment's local x axis.
			Vector3 desired=world[source.legs[i].lower].MultiplyPoint3x4(new Vector3(source.lengths.z,0,0));
			Quaternion orient=Quaternion.Slerp(recovering?standingFeet[i]:entryFeet[i],foldedFeet[i],f);
			footMatrices[i]=Matrix4x4.TRS(desired,orient,Vector3.one);
		}
		// The second pass swaps each foot for its pinned matrix and rebuilds every descendant of a
		// foot on top of it, again in parent-first order.
		for(int i=0;i<n;i++)
		{
			int leg=-1;
			for(int j=0;j<source.legs.Length;j++)if(source.legs[j].foot==i){leg=j; break;}
			int parent=source.nodes[i].parent;
			if(leg>=0){world[i]=footMatrices[leg];footBranch[i]=true;}
			else if(parent>=0&&footBranch[parent])
			{
				var p=Vector3.Lerp(start[i].p,folded[i] .p,f);
				var q=Quaternion.Slerp(start[i].q,folded[i] .q,f);
				world[i]=world[parent]*Matrix4x4.TRS(p,q,Vector3.one);
				footBranch[i]=true;
			}
		}
		// Maps native rig space into the component's local space, then into world space.
		Matrix4x4 convert=transform.localToWorldMatrix*source.nativeToLocal;
		foreach(var b in source.bindings)
		{
			Matrix4x4 m=convert*world[b.node]*b.offset;
			b.bone.SetPositionAndRotation(m.GetColumn(3),m.rotation);
		}
		// Records how far each foot ends up from its lower-leg tip, measured after the overrides.
		MaximumJointGap=0;
		for(int i=0;i<4;i++)
		{
			var leg=source.legs[i];
			Vector3 desired=world[leg.lower].MultiplyPoint3x4(new Vector3(source.lengths.z,0,0));
			MaximumJointGap=Mathf.Max(MaximumJointGap,Vector3.Distance(desired,world[leg.foot].GetColumn(3)));
		}
	}
}
