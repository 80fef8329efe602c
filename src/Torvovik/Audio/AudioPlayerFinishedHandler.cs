/*
 * Declares a parameterless callback for when an audio player finishes.
 */
using UnityEngine;

namespace Torvovik.Audio
{
    public delegate void AudioPlayerFinishedHandler();
}
