using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Object = UnityEngine.Object;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Syvebex.Common
{
    public static class DebugX
    {
        public delegate void DrawLine(Vector3 posA, Vector3 posB, Color color);

        #region LINE
        [Conditional("UNITY_EDITOR")]
        public static void DrawALine(Vector3 posA, Vector3 posB, Color color, DrawLine drawLineDelegate)
        {
            drawLineDelegate(posA, posB, color);
        }
        
        [Conditional("UNITY_EDITOR")]
        public static void DrawALine(Vector3 posA, Vector3 posB, Color color)
        {
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawRay(Vector3 pos, Vector3 dir, Color color, DrawLine drawLineDelegate)
        {
            drawLineDelegate(pos, pos + dir, color);
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawRay(Vector3 pos, Vector3 dir, Color color)
        {
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawX(Vector3 centre, float size, Color color, float duration = 0, bool depthTest = true)
        {
            size *= 0.5f;

            UnityEngine.Debug.DrawLine(centre + new Vector3(-size, -size, -size), centre + new Vector3(size, size, size), color, duration, depthTest);
            UnityEngine.Debug.DrawLine(centre + new Vector3(-size, -size, +size), centre + new Vector3(size, size, -size), color, duration, depthTest);
            UnityEngine.Debug.DrawLine(centre + new Vector3(-size, +size, -size), centre + new Vector3(size, -size, size), color, duration, depthTest);
            UnityEngine.Debug.DrawLine(centre + new Vector3(-size, +size, +size), centre + new Vector3(size, -size, -size), color, duration, depthTest);
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawX(Vector3 centre, float size, Color color, DrawLine drawlineDelegate)
        {
            size *= 0.5f;

            drawlineDelegate(centre + new Vector3(-size, -size, -size), centre + new Vector3(size, size, size), color);
            drawlineDelegate(centre + new Vector3(-size, -size, +size), centre + new Vector3(size, size, -size), color);
            drawlineDelegate(centre + new Vector3(-size, +size, -size), centre + new Vector3(size, -size, size), color);
            drawlineDelegate(centre + new Vector3(-size, +size, +size), centre + new Vector3(size, -size, -size), color);
        }
        #endregion

        #region BOX
        [Conditional("UNITY_EDITOR")]
        public static void DrawBox(Vector3 position, Quaternion rotation, Vector3 extents, Color color, float duration = 0, bool depthTest = true)
        {
            Vector3 vertex0 = position + rotation * new Vector3(+extents.x, +extents.y, +extents.z);
            Vector3 vertex1 = position + rotation * new Vector3(+extents.x, +extents.y, -extents.z);
            Vector3 vertex2 = position + rotation * new Vector3(+extents.x, -extents.y, +extents.z);
            Vector3 vertex3 = position + rotation * new Vector3(+extents.x, -extents.y, -extents.z);
            Vector3 vertex4 = position + rotation * new Vector3(-extents.x, +extents.y, +extents.z);
            Vector3 vertex5 = position + rotation * new Vector3(-extents.x, +extents.y, -extents.z);
            Vector3 vertex6 = position + rotation * new Vector3(-extents.x, -extents.y, +extents.z);
            Vector3 vertex7 = position + rotation * new Vector3(-extents.x, -extents.y, -extents.z);

            UnityEngine.Debug.DrawLine(vertex0, vertex1, color, duration, depthTest);
            UnityEngine.Debug.DrawLine(vertex1, vertex3, color, duration, depthTest);
            UnityEngine.Debug.DrawLine(vertex3, vertex2, color, duration, depthTest);
            UnityEngine.Debug.DrawLine(vertex2, vertex0, color, duration, depthTest);
            UnityEngine.Debug.DrawLine(vertex4, vertex5, color, duration, depthTest);
            UnityEngine.Debug.DrawLine(vertex5, vertex7, color, duration, depthTest);
            UnityEngine.Debug.DrawLine(vertex7, vertex6, color, duration, depthTest);
            UnityEngine.Debug.DrawLine(vertex6, vertex4, color, duration, depthTest);
            UnityEngine.Debug.DrawLine(vertex0, vertex4, color, duration, depthTest);
            UnityEngine.Debug.DrawLine(vertex1, vertex5, color, duration, depthTest);
            UnityEngine.Debug.DrawLine(vertex2, vertex6, color, duration, depthTest);
            UnityEngine.Debug.DrawLine(vertex3, vertex7, color, duration, depthTest);
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawBox(Matrix4x4 localToWorld, Vector3 center, Vector3 extents, Color color, DrawLine drawLineDelegate)
        {
            // world space positions of the all 8 points of the bounding box
            Vector3 vertex0 = localToWorld.MultiplyPoint3x4(center + new Vector3(+extents.x, +extents.y, +extents.z));
            Vector3 vertex1 = localToWorld.MultiplyPoint3x4(center + new Vector3(+extents.x, +extents.y, -extents.z));
            Vector3 vertex2 = localToWorld.MultiplyPoint3x4(center + new Vector3(+extents.x, -extents.y, +extents.z));
            Vector3 vertex3 = localToWorld.MultiplyPoint3x4(center + new Vector3(+extents.x, -extents.y, -extents.z));
            Vector3 vertex4 = localToWorld.MultiplyPoint3x4(center + new Vector3(-extents.x, +extents.y, +extents.z));
            Vector3 vertex5 = localToWorld.MultiplyPoint3x4(center + new Vector3(-extents.x, +extents.y, -extents.z));
            Vector3 vertex6 = localToWorld.MultiplyPoint3x4(center + new Vector3(-extents.x, -extents.y, +extents.z));
            Vector3 vertex7 = localToWorld.MultiplyPoint3x4(center + new Vector3(-extents.x, -extents.y, -extents.z));

            drawLineDelegate(vertex0, vertex1, color);
            drawLineDelegate(vertex1, vertex3, color);
            drawLineDelegate(vertex3, vertex2, color);
            drawLineDelegate(vertex2, vertex0, color);
            drawLineDelegate(vertex4, vertex5, color);
            drawLineDelegate(vertex5, vertex7, color);
            drawLineDelegate(vertex7, vertex6, color);
            drawLineDelegate(vertex6, vertex4, color);
            drawLineDelegate(vertex0, vertex4, color);
            drawLineDelegate(vertex1, vertex5, color);
            drawLineDelegate(vertex2, vertex6, color);
            drawLineDelegate(vertex3, vertex7, color);
        }
        #endregion

        public static void GizmosDrawLine(Vector3 posA, Vector3 posB, Color color)
        {
            Color origcol = Gizmos.color;
            Matrix4x4 origMatrix = Gizmos.matrix;
            Gizmos.color = color;
            Gizmos.matrix = Matrix4x4.identity;
            Gizmos.DrawLine(posA, posB);
            Gizmos.color = origcol;
            Gizmos.matrix = origMatrix;
        }
        
        public static void DebugDrawLine(Vector3 posA, Vector3 posB, Color color)
        {
            UnityEngine.Debug.DrawLine(posA, posB, color);
        }

        #region CIRCLE
        [Conditional("UNITY_EDITOR")]
        public static void DrawCircle(Vector3 pos, Vector3 rotationUp, Vector3 rotationRight, float radius, Color color, DrawLine drawLineDelegate)
        {
            const int resolution = 32;

            for (int i = 0; i < resolution; ++i)
            {
                Vector3 localPos0 = GetLocalPointOnCircle(rotationRight, rotationUp, radius, resolution, i);
                Vector3 localPos1 = GetLocalPointOnCircle(rotationRight, rotationUp, radius, resolution, i + 1);
                
                drawLineDelegate(pos + localPos0, pos + localPos1, color);
            }
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawCircle(Vector3 pos, Vector3 rotationUp, Vector3 rotationRight, float radius, Color color)
        {
        }
        
        [Conditional("UNITY_EDITOR")]
        public static void DrawCircle(Vector3 pos, Vector3 normal, float radius, Color color)
        {
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawCircle(Vector3 pos, Vector3 normal, float radius, Color color, DrawLine drawLineDelegate)
        {
            Vector3 axisA;
            Vector3 axisB;
            
            VectorX.OrthoNormal(normal, out axisA, out axisB);
        }
        #endregion

        #region SPHERE
        [Conditional("UNITY_EDITOR")]
        public static void DrawSphere(Vector3 pos, Vector3 rotationUp, float radius, Color color, DrawLine drawLineDelegate)
        {
            Vector3 axisA;
            Vector3 axisB;
            
            VectorX.OrthoNormal(rotationUp, out axisA, out axisB);

            for (int i = 0; i < 2; ++i)
            {
                Quaternion deg = Quaternion.AngleAxis(90 * i, rotationUp);
            }
        }
        #endregion

        #region CONE
        [Conditional("UNITY_EDITOR")]
        public static void DrawCone(Vector3 pos, Vector3 dir, float height, float halfAngleInDegrees, Color color)
        {
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawCone(Vector3 pos, Vector3 dir, float height, float halfAngleInDegrees, Color color, DrawLine drawLineDelegate)
        {
            Vector3 axisA;
            Vector3 axisB;
            
            VectorX.OrthoNormal(dir, out axisA, out axisB);
            
            float radius = height / (float)Math.Cos(halfAngleInDegrees * Mathf.Deg2Rad);
            float y = Mathf.Sqrt(radius * radius - height * height);
            
            Vector3 tipMiddle = dir * height;

            drawLineDelegate(pos, pos + tipMiddle + axisA * y, color);
            drawLineDelegate(pos, pos + tipMiddle + -axisA * y, color);
            drawLineDelegate(pos, pos + tipMiddle + axisB * y, color);
            drawLineDelegate(pos, pos + tipMiddle + -axisB * y, color);
        }
        #endregion

        #region CYLINDER
        
        [Conditional("UNITY_EDITOR")]
        public static void DrawCylinder(Vector3 pos, Vector3 up, Vector3 right, Vector3 forward, float radius, float length, Color color, DrawLine drawLineDelegate)
        {
            const int resolution = 8;
            float halfLength = length / 2;
            Vector3 topPos = pos + -halfLength * forward;
            Vector3 bottomPos = pos + halfLength * forward;

            for (int i = 0; i < resolution; ++i)
            {
                Vector3 localPos0 = GetLocalPointOnCircle(right, up, radius, resolution, i);
                
                drawLineDelegate(topPos + localPos0, bottomPos + localPos0, color);
            }
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawCylinder(Vector3 pos, Vector3 up, Vector3 right, Vector3 forward, float radius, float length, Color color)
        {
        }
        
        [Conditional("UNITY_EDITOR")]
        public static void DrawCylinder(Vector3 pos, Vector3 normal, float radius, float length, Color color)
        {
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawCylinder(Vector3 pos, Vector3 forward, float radius, float length, Color color, DrawLine drawLineDelegate)
        {
            Vector3 axisA;
            Vector3 axisB;
            
            VectorX.OrthoNormal(forward, out axisA, out axisB);
        }
        #endregion

        #region ARROW
        [Conditional("UNITY_EDITOR")]
        public static void DrawArrow(Vector3 pos, Vector3 right, Vector3 forward, Vector2 baseSize, Vector2 tipSize, Color color, DrawLine drawLineDelegate)
        {
            Vector3 baseBackLeft = pos + (-forward * baseSize.y) + (-right * (baseSize.x / 2));
            Vector3 baseBackRight = pos + (-forward * baseSize.y) + (right * (baseSize.x / 2));
            Vector3 baseFrontLeft = pos + (-right * (baseSize.x / 2));
            Vector3 baseFrontRight = pos + (right * (baseSize.x / 2));
            Vector3 tipFrontLeft = pos + (-right * (tipSize.x / 2));
            Vector3 tipFrontRight = pos + (right * (tipSize.x / 2));
            Vector3 tipPosition = pos + (forward * tipSize.y);

            drawLineDelegate(tipPosition, tipFrontLeft, color);
            drawLineDelegate(tipFrontLeft, baseFrontLeft, color);
            drawLineDelegate(baseFrontLeft, baseBackLeft, color);
            drawLineDelegate(baseBackLeft, baseBackRight, color);
            drawLineDelegate(baseBackRight, baseFrontRight, color);
            drawLineDelegate(baseFrontRight, tipFrontRight, color);
            drawLineDelegate(tipFrontRight, tipPosition, color);
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawArrow(Vector3 pos, Vector3 right, Vector3 forward, Vector2 baseSize, Vector2 tipSize, Color color)
        {
        }
        #endregion

        #region ORTHONORMAL
        [Conditional("UNITY_EDITOR")]
        public static void DrawOrthoNormal(Vector3 pos, Vector3 right, Vector3 up, Vector3 forward, DrawLine drawLineDelegate, float duration = 0)
        {
            drawLineDelegate(pos, pos + right, Color.red);
            drawLineDelegate(pos, pos + up, Color.green);
            drawLineDelegate(pos, pos + forward, Color.blue);
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawOrthoNormal(Vector3 pos, Quaternion rotation, DrawLine drawLineDelegate, float size = 1, float duration = 0)
        {
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawOrthoNormal(Vector3 pos, Quaternion rotation, float size = 1, float duration = 0)
        {
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawOrthoNormal(Vector3 pos, Vector3 right, Vector3 up, Vector3 forward, float duration = 0)
        {
        }

        #endregion

        #region RECTANGLE
        [Conditional("UNITY_EDITOR")]
        public static void DrawRectangle(Vector3 pos, Vector3 up, Vector3 right, Color color)
        {
        }
        
        [Conditional("UNITY_EDITOR")]
        public static void DrawRectangle(Vector3 pos, Vector3 up, Vector3 right, Color color, DrawLine drawLineDelegate)
        {
            Vector3 topRight = pos + up + right;
            Vector3 bottomRight = pos - up + right;
            Vector3 bottomLeft = pos - up - right;
            Vector3 topLeft = pos + up - right;

            drawLineDelegate(topRight, bottomRight, color);
            drawLineDelegate(bottomRight, bottomLeft, color);
            drawLineDelegate(bottomLeft, topLeft, color);
            drawLineDelegate(topLeft, topRight, color);
        }
        #endregion

        #region MATRIX
        [Conditional("UNITY_EDITOR")]
        public static void DrawMatrix(Matrix4x4 matrix)
        {
        }
        #endregion

        #region FRUSTUM
        [Conditional("UNITY_EDITOR")]
        public static void DrawFrustum(Matrix4x4 frustum, Matrix4x4 localToWorld, Color color, float duration = 0, bool flipZ = false)
        {
            Matrix4x4 transform = frustum.inverse;

            float zFlipVal = flipZ ? -1 : 1;

            Vector4 vertex0 = transform * new Vector4(-1, -1, -1, 1f);
            Vector4 vertex1 = transform * new Vector4(-1, 1, -1, 1f);
            Vector4 vertex2 = transform * new Vector4(1, 1, -1, 1f);
            Vector4 vertex3 = transform * new Vector4(1, -1, -1, 1f);
            Vector4 vertex4 = transform * new Vector4(-1, -1, 1, 1f);
            Vector4 vertex5 = transform * new Vector4(-1, 1, 1, 1f);
            Vector4 vertex6 = transform * new Vector4(1, 1, 1, 1f);
            Vector4 vertex7 = transform * new Vector4(1, -1, 1, 1f);

            vertex0 = new Vector4(vertex0.x / vertex0.w, vertex0.y / vertex0.w, vertex0.z / vertex0.w * zFlipVal, 1);
            vertex1 = new Vector4(vertex1.x / vertex1.w, vertex1.y / vertex1.w, vertex1.z / vertex1.w * zFlipVal, 1);
            vertex2 = new Vector4(vertex2.x / vertex2.w, vertex2.y / vertex2.w, vertex2.z / vertex2.w * zFlipVal, 1);
            vertex3 = new Vector4(vertex3.x / vertex3.w, vertex3.y / vertex3.w, vertex3.z / vertex3.w * zFlipVal, 1);
            vertex4 = new Vector4(vertex4.x / vertex4.w, vertex4.y / vertex4.w, vertex4.z / vertex4.w * zFlipVal, 1);
            vertex5 = new Vector4(vertex5.x / vertex5.w, vertex5.y / vertex5.w, vertex5.z / vertex5.w * zFlipVal, 1);
            vertex6 = new Vector4(vertex6.x / vertex6.w, vertex6.y / vertex6.w, vertex6.z / vertex6.w * zFlipVal, 1);
            vertex7 = new Vector4(vertex7.x / vertex7.w, vertex7.y / vertex7.w, vertex7.z / vertex7.w * zFlipVal, 1);

            vertex0 = localToWorld * vertex0;
            vertex1 = localToWorld * vertex1;
            vertex2 = localToWorld * vertex2;
            vertex3 = localToWorld * vertex3;
            vertex4 = localToWorld * vertex4;
            vertex5 = localToWorld * vertex5;
            vertex6 = localToWorld * vertex6;
            vertex7 = localToWorld * vertex7;

            UnityEngine.Debug.DrawLine(vertex0, vertex1, color, duration);
            UnityEngine.Debug.DrawLine(vertex1, vertex2, color, duration);
            UnityEngine.Debug.DrawLine(vertex2, vertex3, color, duration);
            UnityEngine.Debug.DrawLine(vertex3, vertex0, color, duration);
            UnityEngine.Debug.DrawLine(vertex4, vertex5, color, duration);
            UnityEngine.Debug.DrawLine(vertex5, vertex6, color, duration);
            UnityEngine.Debug.DrawLine(vertex6, vertex7, color, duration);
            UnityEngine.Debug.DrawLine(vertex7, vertex4, color, duration);
            UnityEngine.Debug.DrawLine(vertex0, vertex4, color, duration);
            UnityEngine.Debug.DrawLine(vertex1, vertex5, color, duration);
            UnityEngine.Debug.DrawLine(vertex2, vertex6, color, duration);
            UnityEngine.Debug.DrawLine(vertex3, vertex7, color, duration);
        }
        #endregion

        #region HEMISPHERE
        [Conditional("UNITY_EDITOR")]
        public static void DrawHemiSphere(Vector3 pos, Vector3 up, Vector3 right, float radius, Color color, DrawLine drawLineDelegate)
        {
            for (int i = 0; i < 4; ++i)
            {
                Quaternion deg = Quaternion.AngleAxis(45 * i, up);
            }
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawHemiSphere(Vector3 pos, Vector3 rotationUp, Vector3 rotationRight, float radius, Color color)
        {
        }
        #endregion

        #region CAPSULE
        [Conditional("UNITY_EDITOR")]
        public static void DrawCapsule(Vector3 pos, Vector3 up, Vector3 right, Vector3 forward, float radius, float length,
            Color color, DrawLine drawLineDelegate)
        {
            const int resolution = 8;
            float halfLength = length / 2;
            Vector3 topPos = pos + -halfLength * forward;
            Vector3 bottomPos = pos + halfLength * forward;

            for (int i = 0; i < resolution; ++i)
            {
                Vector3 localPos0 = GetLocalPointOnCircle(right, up, radius, resolution, i);

                drawLineDelegate(topPos + localPos0, bottomPos + localPos0, color);
            }
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawCapsule(Vector3 pos, Vector3 up, Vector3 right, Vector3 forward, float radius, float length, Color color)
        {
        }
        
        [Conditional("UNITY_EDITOR")]
        public static void DrawCapsule(Vector3 pos, Vector3 normal, float radius, float length, Color color)
        {
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawCapsule(Vector3 pos, Vector3 forward, float radius, float length, Color color, DrawLine drawLineDelegate)
        {
            Vector3 axisA;
            Vector3 axisB;
            
            VectorX.OrthoNormal(forward, out axisA, out axisB);
        }
        #endregion
        
        #region SEMICIRCLE
        [Conditional("UNITY_EDITOR")]
        public static void DrawSemiCircle(Vector3 pos, Vector3 rotationUp, Vector3 rotationRight, float radius, Color color, DrawLine drawLineDelegate)
        {
            Vector3 axisA;
            Vector3 axisB;
            const int resolution = 32;
            
            for (int i = 0; i < 16; ++i)
            {
                Vector3 localPos0 = GetLocalPointOnCircle(rotationRight, rotationUp, radius, resolution, i);
                Vector3 localPos1 = GetLocalPointOnCircle(rotationRight, rotationUp, radius, resolution, i + 1);
                
                drawLineDelegate(pos + localPos0, pos + localPos1, color);
            }

            axisA = GetLocalPointOnCircle(rotationRight, rotationUp, radius, resolution, 0);
            axisB = GetLocalPointOnCircle(rotationRight, rotationUp, radius, resolution, 16);
            
            drawLineDelegate(pos + axisA, pos + axisB, color);
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawSemiCircle(Vector3 pos, Vector3 rotationUp, Vector3 rotationRight, float radius, Color color)
        {
        }
        #endregion

        private static Vector3 GetLocalPointOnCircle(Vector3 rotationRight, Vector3 rotationUp, float radius, int resolution, int index)
        {
            float rad = (float)index / (float)resolution;
            Vector3 localPos0 = (-rotationRight * Mathf.Cos(2 * Mathf.PI * rad) + rotationUp * Mathf.Sin(2 * Mathf.PI * rad)) * radius;
            return localPos0;
        }
        
        public static void ClearConsole()
        {
            UnityEngine.Debug.ClearDeveloperConsole();
        }

        [Conditional("UNITY_EDITOR")]
        public static void LogException(Exception exception, Object context = null)
        {
            UnityEngine.Debug.LogException(exception, context);
        }

        [Conditional("UNITY_EDITOR")]
        public static void LogError(string logMessage, Object context = null)
        {
            UnityEngine.Debug.LogError(logMessage, context);
        }

        [Conditional("UNITY_EDITOR")]
        public static void LogWarning(string logMessage, Object context = null)
        {
            UnityEngine.Debug.LogWarning(logMessage, context);
        }

        [Conditional("UNITY_EDITOR")]
        public static void Log(string logMessage, Object context = null)
        {
            UnityEngine.Debug.Log(logMessage, context);
        }

        [Conditional("UNITY_EDITOR")]
        public static void LogFormat(string logMessage, params object[] args)
        {
            UnityEngine.Debug.LogFormat(logMessage, args);
        }
        static readonly HashSet<string> loggedStrings = new HashSet<string>();
        public static void LogOnce(string logMessage, Object context = null)
        {
            if (loggedStrings.Add(logMessage))
                UnityEngine.Debug.Log(logMessage, context);
        }
        public static void LogWarningOnce(string logMessage, Object context = null)
        {
            if (loggedStrings.Add(logMessage))
                UnityEngine.Debug.LogWarning(logMessage, context);
        }
        public static void LogErrorOnce(string logMessage, Object context = null)
        {
            if (loggedStrings.Add(logMessage))
                UnityEngine.Debug.LogError(logMessage, context);
        }

        public struct DisposableThrowAsserts : IDisposable
        {
            private readonly bool prev;
            public DisposableThrowAsserts(bool @throw)
            {
                prev = UnityEngine.Assertions.Assert.raiseExceptions;
                UnityEngine.Assertions.Assert.raiseExceptions = @throw;
            }

            void IDisposable.Dispose()
            {
                UnityEngine.Assertions.Assert.raiseExceptions = prev;
            }
        }

        public static DisposableThrowAsserts ThrowAsserts(bool @throw = true)
        {
            return new DisposableThrowAsserts(@throw);
        }

        [Conditional("CS_DEBUG")]
        public static void CS_Assert(bool cond)
        {
        }
    }
}
