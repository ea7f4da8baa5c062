using Rewired;
using UnityEngine;

public partial class IM : MonoBehaviour
{
    #region methods

    #region device switching
    #endregion

    #endregion
    
}
