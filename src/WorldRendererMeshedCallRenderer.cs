/*
 * Wraps a pooled GameObject with a MeshFilter and MeshRenderer that displays one built terrain
 * mesh. New creates it inactive under the shared parent. Set builds a Mesh from native buffers,
 * positions it through the floating origin and activates it. Release destroys the mesh and returns
 * the wrapper to UnusedRenderers, from which GetRenderer hands it out again. Copies of the struct
 * share the same GameObject.
 */
using System;
using System.Collections.Generic;
using Welremex.Collections.Threadsafe;
using UnityEngine;
using UnityEngine.Rendering;

public static partial class WorldRenderer
{
    public struct TerrainRenderWrapper
    {
        private readonly GameObject RootObject;

        private TerrainRenderWrapper(GameObject go)
        {
            this.RootObject = go;
        }

        /// <summary>
        /// False for a default-constructed wrapper, and the methods below return early in that
        /// case.
        /// </summary>
        public bool IsValid => RootObject != null;

        public static TerrainRenderWrapper New()
        {
            var go = new GameObject();
            go.transform.SetParent( ParentObject );
            go.AddComponent<MeshFilter>();
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.receiveShadows = true;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            // Starts inactive on layer 8 until Set assigns a mesh and the requested layer.
            go.layer = 8;
            go.SetActive( false );
            return new TerrainRenderWrapper( go );
        }

        /// <summary>
        /// Deactivates the object and destroys its current mesh before pooling, so a reused wrapper
        /// starts without a mesh or material.
        /// </summary>
        public void Release()
        {
            if (this.RootObject == null)
                return;

            this.RootObject.SetActive( false );
            MeshFilter myFilter = this.RootObject.GetComponent<MeshFilter>();
            if (myFilter.sharedMesh != null)
                UnityEngine.Object.Destroy( myFilter.sharedMesh );
            this.RootObject.GetComponent<MeshRenderer>().sharedMaterial = null;
            UnusedRenderers.Push( this );
        }

        public void Set(Meshing.MeshBuffersNative[] buffers, int idxStart, int count, Material material, Welremex.Vector3Int realPosition, bool castShadows, int layer)
        {
            if (this.RootObject == null)
                return;

            var mesh = new Mesh();
            Meshing.MeshBuffersNative.SetToMerged( buffers, idxStart, count, mesh );
            SetShared( mesh, material, realPosition, castShadows, layer );
        }

        public void Set(Meshing.MeshBuffersNative buffers, Material material, Welremex.Vector3Int realPosition, bool castShadows, int layer)
        {
            if (this.RootObject == null)
                return;

            var mesh = new Mesh();
            
            buffers.SetTo( mesh );

            SetShared( mesh, material, realPosition, castShadows, layer );
        }
        
        private void SetShared(Mesh mesh, Material material, Welremex.Vector3Int realPosition, bool castShadows, int layer)
        {
            // Passing true frees the CPU-side copy after upload, so scripts can no longer read the
            // mesh data.
            mesh.UploadMeshData( true );

            this.UpdatePosition( realPosition );
            this.RootObject.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = this.RootObject.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Shadows are cast TwoSided when requested and turned Off otherwise.
            renderer.shadowCastingMode = castShadows ? ShadowCastingMode.TwoSided : ShadowCastingMode.Off;

            this.RootObject.layer = layer;
            this.RootObject.SetActive( true );
        }

        public void UpdatePosition(Welremex.Vector3Int realPosition)
        {
            if (this.RootObject == null)
                return;

            this.RootObject.transform.position = FloatingOrigin.RealToFake( realPosition ).Vector;
        }
    }

    private static readonly Stack<TerrainRenderWrapper> UnusedRenderers = new Stack<TerrainRenderWrapper>();

}
