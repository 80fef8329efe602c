/*
 * Declares SQMessageHandler, a callback taking a DVNConnection and a DVNMessage.
 */
using VALVOLIX.DVN;
using Torvovik.UI;
using UnityEngine;

namespace Torvovik.Network {
    public delegate void SQMessageHandler(DVNConnection connection, DVNMessage message);
}
