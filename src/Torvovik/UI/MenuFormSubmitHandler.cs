/*
 * Declares a form submit callback receiving the submitted input strings as an array.
 */
using UnityEngine;
using Torvovik.Client;
using Data.Stats;
using VALVOLIX.DVN;
using Torvovik.Network;
using UnityEngine.UI;
using Torvovik.Audio;
using Data;

namespace Torvovik.UI
{
    public delegate void MenuFormSubmitHandler(string[] inputs);
}
