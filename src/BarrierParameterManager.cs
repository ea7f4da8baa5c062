/*
 * Each OnUpdate call rebuilds a fixed array of up to 13 world positions and publishes it as global
 * shader values, along with the count of filled slots. The positions are the current team's active
 * actors, followed by the UI cursor. All state is static and shared. The array and its write index
 * are reset at the start of every update, so no position from an earlier frame survives into the
 * next one.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

public static class BarrierParameterManager
{
	private static Vector4[] shaderParameters = new Vector4[PARAM_ARRAY_SIZE];
	private const int PARAM_ARRAY_SIZE = 13;
	/// <summary>
	/// Fills unused slots, so a shader that reads past the count finds float.MaxValue in every
	/// component.
	/// </summary>
	private static Vector4 CONST_MAX_VECTOR = float.MaxValue * Vector4.one;

	private static int paramArrayIdx = 0;

	public static float distanceScale = 0.75f;

	//Both flag a colour map to cutout shadows
	//And send effector information
	//This list is to ensure they have the same ordering on the colour map
	private static List<Actor> cachedActors = new List<Actor>();

	public static void OnUpdate()
	{
		ClearShaderParamters();
		if (GM.Inst.TryGetCurrentTeam(out TeamData team))
		{
			// The list is passed by ref and reused each frame, so the actor order here sets the
			// slot order in the shader array.
			GM.Inst.Grid.GetActorsInTeam(State.Active, team.team, ref cachedActors);
			for (int i = 0; i < cachedActors.Count; i++)
			{
				if (cachedActors[i] != null)
				{
					AddPositionParam(cachedActors[i].transform.position);
				}
			}
		}

		if (UIM.Inst != null && UIM.Inst.Cursor != null)
		{
			AddPositionParam(UIM.Inst.Cursor.GetCursorPosition());
		}

		SendCutoutParameters();
	}

	private static void ClearShaderParamters()
	{
		for (int i = 0; i < shaderParameters.Length; ++i)
		{
			shaderParameters[i] = CONST_MAX_VECTOR;
		}
		paramArrayIdx = 0;
	}

	private static void AddVectorParam(Vector4 parameters)
	{
		// Positions beyond 13 are dropped silently. With 13 or more actors, the cursor is added
		// last and so is the one left out.
		if (paramArrayIdx < PARAM_ARRAY_SIZE)
		{
			shaderParameters[paramArrayIdx] = parameters;
			++paramArrayIdx;
		}
	}

	private static void AddPositionParam(Vector3 worldPosition)
	{
		AddVectorParam(new Vector4(worldPosition.x, worldPosition.y, worldPosition.z, 1));
	}

	private static void SendCutoutParameters()
	{
		Shader.SetGlobalVectorArray(ShaderPID._BarrierAffectors, shaderParameters);
		Shader.SetGlobalFloat(ShaderPID._BarrierAffectorCount, paramArrayIdx);
	}
}
