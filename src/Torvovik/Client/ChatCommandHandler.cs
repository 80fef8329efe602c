/*
 * Declares a callback receiving the command string and an array of its values.
 */
using UnityEngine;
using Data;

namespace Torvovik.Client
{
    public delegate void ChatCommandHandler(string command, string[] values);
}
