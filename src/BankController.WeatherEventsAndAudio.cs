using UnityEngine;
using Il2CppInterop.Runtime.Attributes;
using System;
using System.Reflection;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Generate a random weather event with realistic durations
        /// Heavy weather is much rarer than clear weather
        /// </summary>
        [HideFromIl2Cpp]
        private WeatherEvent GenerateRandomWeatherEvent(float startTime)
        {
            var evt = new WeatherEvent();
            evt.StartTime = startTime;

            // Weighted random selection - clear weather most common
            // 0.00-0.10 = 10% chance for Storm (very rare)
            // 0.10-0.30 = 20% chance for Rain  
            // 0.30-0.50 = 20% chance for Light Rain
            // 0.50-0.65 = 15% chance for Mist/Fog
            // 0.65-0.78 = 13% chance for Snow
            // 0.78-0.85 = 7% chance for Heat Wave
            // 0.85-0.92 = 7% chance for Sleet
            // 0.92-1.00 = 8% chance for Clear (extended nice weather)
            float roll = UnityEngine.Random.value;

            // Each branch checks only its upper bound because earlier branches already caught
            // lower rolls, so the thresholds must stay in ascending order. Random.value can be
            // exactly 1.0, which falls through to Clear.
            if (roll < 0.10f)
            {
                // Storm: 10% chance - thunderstorm with rain
                evt.Type = WeatherType.Storm;
                evt.Duration = UnityEngine.Random.Range(120f, 300f); // 2-5 minutes
                evt.Intensity = UnityEngine.Random.Range(0.7f, 1.0f);
                // Storm is the only type that always has lightning.
                evt.HasLightning = true;
                evt.WindStrength = UnityEngine.Random.Range(0.5f, 1.0f); // Strong winds in storms
            }
            else if (roll < 0.30f)
            {
                // Rain: 20% chance
                evt.Type = WeatherType.Rain;
                evt.Duration = UnityEngine.Random.Range(90f, 240f); // 1.5-4 minutes
                evt.Intensity = UnityEngine.Random.Range(0.5f, 0.85f);
                // Rain gets lightning 30% of the time.
                evt.HasLightning = UnityEngine.Random.value < 0.3f; // Sometimes lightning
                evt.WindStrength = UnityEngine.Random.Range(0.2f, 0.6f);
            }
            else if (roll < 0.50f)
            {
                // Light Rain: 20% chance
                evt.Type = WeatherType.LightRain;
                evt.Duration = UnityEngine.Random.Range(60f, 180f); // 1-3 minutes
                evt.Intensity = UnityEngine.Random.Range(0.3f, 0.6f);
                evt.HasLightning = false;
                evt.WindStrength = UnityEngine.Random.Range(0.1f, 0.3f);
            }
            else if (roll < 0.65f)
            {
                // Mist/Fog: 15% chance
                evt.Type = WeatherType.Mist;
                evt.Duration = UnityEngine.Random.Range(90f, 240f);
                evt.Intensity = UnityEngine.Random.Range(0.4f, 0.8f);
                evt.HasLightning = false;
                evt.WindStrength = UnityEngine.Random.Range(0f, 0.15f);
            }
            else if (roll < 0.78f)
            {
                // Snow: 13% chance
                evt.Type = WeatherType.Snow;
                evt.Duration = UnityEngine.Random.Range(120f, 300f); // 2-5 minutes
                evt.Intensity = UnityEngine.Random.Range(0.4f, 0.9f);
                evt.HasLightning = false;
                evt.WindStrength = UnityEngine.Random.Range(0.1f, 0.5f);
            }
            else if (roll < 0.85f)
            {
                // Heat Wave: 7% chance
                evt.Type = WeatherType.HeatWave;
                evt.Duration = UnityEngine.Random.Range(180f, 420f); // 3-7 minutes
                evt.Intensity = UnityEngine.Random.Range(0.5f, 1.0f);
                evt.HasLightning = false;
                evt.WindStrength = UnityEngine.Random.Range(0f, 0.1f);
            }
            else if (roll < 0.92f)
            {
                // Sleet: 7% chance
                evt.Type = WeatherType.Sleet;
                evt.Duration = UnityEngine.Random.Range(90f, 240f);
                evt.Intensity = UnityEngine.Random.Range(0.5f, 0.9f);
                evt.HasLightning = false;
                evt.WindStrength = UnityEngine.Random.Range(0.3f, 0.7f);
            }
            else
            {
                // Clear: 8% chance (extended nice weather periods)
                evt.Type = WeatherType.Clear;
                evt.Duration = UnityEngine.Random.Range(60f, 180f);
                // Clear always has zero intensity.
                evt.Intensity = 0f;
                evt.HasLightning = false;
                evt.WindStrength = UnityEngine.Random.Range(0f, 0.2f);
            }

            // Random wind direction
            evt.WindAngle = UnityEngine.Random.Range(0f, 360f);

            // Rainbow chance after rain clears (25% chance)
            evt.RainbowAfter = IsRainyWeather(evt.Type) && UnityEngine.Random.value < 0.25f;

            // Temperature based on weather type
            evt.Temperature = GetWeatherTemperature(evt.Type);

            return evt;
        }

        /// <summary>
        /// Update weather statistics
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateWeatherStatistics(float dt)
        {
            // Accumulate duration for current weather
            if (!_weatherDurations.ContainsKey(_currentWeatherType))
            {
                // Each type starts at zero before its first accumulation, so the indexer never
                // reads a missing key.
                _weatherDurations[_currentWeatherType] = 0f;
            }
            _weatherDurations[_currentWeatherType] += dt;

            // Track rain/snow time
            if (IsRainyWeather(_currentWeatherType))
            {
                // The rain and snow totals are tracked separately. Whether snow also counts as
                // rain depends on IsRainyWeather.
                _totalRainTime += dt;
            }
            if (_currentWeatherType == WeatherType.Snow)
            {
                _totalSnowTime += dt;
            }
        }

        /// <summary>
        /// Trigger a rainbow after rain clears
        /// </summary>
        [HideFromIl2Cpp]
        private void TriggerRainbow()
        {
            // A second trigger while a rainbow is active neither restarts its timer nor adds to
            // the count.
            if (_rainbowActive)
            {
                return; // Already have a rainbow
            }

            _rainbowActive = true;
            _rainbowTimer = UnityEngine.Random.Range(30f, 90f); // Visible for 30-90 seconds

            // The count rises even if the visual can't be created.
            _rainbowsSeenCount++;

            CreateRainbowVisual();
        }

        /// <summary>
        /// Create visual rainbow arc in the sky - VERY bright and visible
        /// Uses LineRenderers for each color band
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateRainbowVisual()
        {
            // Only one rainbow object exists at a time. Without a camera, nothing is drawn, but
            // the rainbow still counts as active.
            if (_rainbowObject != null) return;

            if (_rainCamera == null)
            {
                _rainCamera = Camera.main;
            }
            if (_rainCamera == null) return;

            _rainbowObject = new GameObject("DopeBankRainbow");
            // The rainbow survives scene loads and is removed only by UpdateRainbow when its timer
            // runs out.
            UnityEngine.Object.DontDestroyOnLoad(_rainbowObject);

            Vector3 camPos = _rainCamera.transform.position;

            // Get camera's horizontal facing direction (flattened to XZ plane)
            Vector3 camForward = _rainCamera.transform.forward;
            camForward.y = 0f;
            // Looking almost straight up or down flattens the forward vector to nearly zero
            // length, which would give no usable direction after normalizing.
            if (camForward.magnitude < 0.1f)
            {
                camForward = Vector3.forward; // Fallback if looking straight up/down
            }
            camForward.Normalize();

            // Calculate perpendicular direction (horizontal, for the arc to spread across)
            Vector3 perpendicular = Vector3.Cross(Vector3.up, camForward);
            perpendicular.Normalize();

            // Position the rainbow arc ahead of the player
            Vector3 center = camPos + camForward * 300f + Vector3.up * 80f;
            float mainRadius = 180f; // Large arc

            // Rainbow colors - brighter and more visible
            Color[] colors = new Color[]
            {
                new Color(1f, 0f, 0f, 0.35f),       // Red
                new Color(1f, 0.5f, 0f, 0.35f),     // Orange
                new Color(1f, 1f, 0f, 0.35f),       // Yellow
                new Color(0f, 1f, 0f, 0.35f),       // Green
                new Color(0f, 0.5f, 1f, 0.35f),     // Blue
                new Color(0.3f, 0f, 0.5f, 0.30f),   // Indigo
                new Color(0.5f, 0f, 1f, 0.25f)      // Violet
            };

            // Create shader for LineRenderers
            Shader lineShader = Shader.Find("Sprites/Default");
            Material lineMaterial = null;
            if (lineShader != null)
            {
                lineMaterial = new Material(lineShader);
            }

            // Create each rainbow band as VERY thick LineRenderer
            for (int band = 0; band < colors.Length; band++)
            {
                var bandObj = new GameObject($"RainbowBand_{band}");
                bandObj.transform.SetParent(_rainbowObject.transform);

                var lr = bandObj.AddComponent<LineRenderer>();
                lr.positionCount = 40; // More points for smoother arc
                lr.useWorldSpace = true;

                // Each band is 8 units smaller than the last, so red is at 180 and violet at 132.
                // With 6-unit strokes, this leaves 2-unit gaps between bands.
                float radius = mainRadius - (band * 8f); // Closer bands for more saturation
                float thickness = 6f; // VERY thick strokes

                lr.startWidth = thickness;
                lr.endWidth = thickness; // Uniform thickness
                lr.startColor = colors[band];
                lr.endColor = colors[band];
                if (lineMaterial != null)
                {
                    lr.material = lineMaterial;
                }

                // Create arc
                for (int p = 0; p < 40; p++)
                {
                    // Dividing by 39 makes t run from 0 to 1 inclusive, so the first and last
                    // points land exactly on 25 and 155 degrees.
                    float t = p / 39f;
                    // Arc spans from 25 to 155 degrees, smoothly distributed across all 40 points
                    float angle = Mathf.Lerp(25f, 155f, t) * Mathf.Deg2Rad;

                    float x = Mathf.Cos(angle) * radius;
                    // The horizontal spread runs from cos 25 to cos 155, about plus or minus 0.91
                    // of the radius.
                    float y = Mathf.Sin(angle) * radius * 0.7f; // Slightly flatter arc

                    Vector3 pos = center + perpendicular * x + Vector3.up * y;
                    lr.SetPosition(p, pos);
                }
            }
        }

        /// <summary>
        /// Update rainbow animation
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateRainbow(float dt)
        {
            if (!_rainbowActive) return;

            _rainbowTimer -= dt;
            
            // The active flag clears on expiry even when no visual was ever created.
            if (_rainbowTimer <= 0f)
            {
                _rainbowActive = false;
                if (_rainbowObject != null)
                {
                    UnityEngine.Object.Destroy(_rainbowObject);
                    _rainbowObject = null;
                }
            }
            else if (_rainbowObject != null)
            {
                var lr = _rainbowObject.GetComponent<LineRenderer>();
                
                // Fade out rainbow over last 10 seconds
                if (lr != null && _rainbowTimer < 10f) // Last 10 seconds
                {
                    // The fade scales linearly, from the full factor at 10 seconds left down to 0
                    // at expiry. For example, 5 seconds left gives half the factor.
                    float fade = (_rainbowTimer / 10f) * CHAT_HUD_ANIM_DURATION;
                    lr.startColor = new Color(1f, 1f, 1f, fade);
                    lr.endColor = new Color(1f, 1f, 1f, fade);
                }
            }
        }

        /// <summary>
        /// Update wind particle effects
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateWindParticles()
        {
            // Below this strength the streaks are torn down, and they are rebuilt fresh once the
            // wind rises again.
            if (_windStrength < CHAT_HUD_ANIM_DURATION)
            {
                // Clear particles when wind is low
                if (_windParticleContainer != null)
                {
                    UnityEngine.Object.Destroy(_windParticleContainer);
                    _windParticleContainer = null;
                    _windParticles.Clear();
                }
                return;
            }

            // Create wind particles if they don't exist
            if (_windParticleContainer == null)
            {
                CreateWindParticles();
            }

            // CreateWindParticles returns early without a camera. Nothing then moves this frame,
            // and creation is retried on the next call.
            if (_rainCamera == null) return;

            Vector3 camPos = _rainCamera.transform.position;
            float windRad = _windAngle * Mathf.Deg2Rad;

            // An angle of 0 blows toward +Z and 90 toward +X, using the same sine as the audio
            // pan.
            Vector3 windDir = new Vector3(Mathf.Sin(windRad), 0f, Mathf.Cos(windRad));

            // Animate existing wind particles
            foreach (var particle in _windParticles)
            {
                if (particle == null) continue;

                Vector3 start = particle.GetPosition(0);
                Vector3 end = particle.GetPosition(1);

                // Move with wind
                float speed = _windStrength * CRYPTO_REFRESH_INTERVAL * Time.deltaTime;
                start += windDir * speed;
                end += windDir * speed;

                // Check bounds - regenerate if too far
                float startDist = Vector3.Distance(new Vector3(start.x, camPos.y, start.z), camPos);
                // A streak that drifts past 25 units is placed back inside the 20-unit box around
                // the camera, realigned 2 units along the wind.
                if (startDist > 25f)
                {
                    // Respawn near camera
                    start = camPos + new Vector3(
                        UnityEngine.Random.Range(-20f, 20f),
                        UnityEngine.Random.Range(0f, 8f),
                        UnityEngine.Random.Range(-20f, 20f)
                    );
                    end = start + windDir * 2f;
                }

                particle.SetPosition(0, start);
                particle.SetPosition(1, end);
            }
        }

        /// <summary>
        /// Create wind particle system using LineRenderers
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateWindParticles()
        {
            if (_rainCamera == null)
            {
                _rainCamera = Camera.main;
            }
            if (_rainCamera == null) return;

            _windParticleContainer = new GameObject("DopeBankWindParticles");
            UnityEngine.Object.DontDestroyOnLoad(_windParticleContainer);

            // This drops references left from any earlier container.
            _windParticles.Clear();

            // Create shader for LineRenderers
            Shader lineShader = Shader.Find("Sprites/Default");
            Material lineMaterial = lineShader != null ? new Material(lineShader) : null;

            Vector3 camPos = _rainCamera.transform.position;

            // Create 50 wind streak particles
            for (int i = 0; i < 50; i++)
            {
                var particleObj = new GameObject($"WindParticle_{i}");
                particleObj.transform.SetParent(_windParticleContainer.transform);

                var lr = particleObj.AddComponent<LineRenderer>();
                lr.positionCount = 2;
                lr.useWorldSpace = true;
                lr.startWidth = 0.02f;
                lr.endWidth = 0.01f;
                if (lineMaterial != null)
                {
                    lr.material = lineMaterial;
                }
                lr.startColor = new Color(0.9f, 0.9f, 0.9f, 0.15f);
                lr.endColor = new Color(0.9f, 0.9f, 0.9f, 0.05f);

                // Random starting position
                Vector3 pos = camPos + new Vector3(
                    UnityEngine.Random.Range(-20f, 20f),
                    UnityEngine.Random.Range(0f, 8f),
                    UnityEngine.Random.Range(-20f, 20f)
                );

                lr.SetPosition(0, pos);
                // New streaks point along +X until a respawn aligns them with the wind.
                lr.SetPosition(1, pos + Vector3.right * 2f);

                _windParticles.Add(lr);
            }
        }

        /// <summary>
        /// Load weather sounds from embedded resources
        /// </summary>
        [HideFromIl2Cpp]
        private void LoadWeatherAudio()
        {
            if (_weatherAudioLoaded) return;

            try
            {
                var asm = Assembly.GetExecutingAssembly();

                // Load rain clip
                _rainClip = LoadWavFromResource(asm, "DradeNor.ResourceItems.rain.wav");

                // Load light rain clip
                _lightRainClip = LoadWavFromResource(asm, "DradeNor.ResourceItems.light_rain.wav");
                
                // Load thunder clips
                _thunderClips.Clear();
                var thunderClose = LoadWavFromResource(asm, "DradeNor.ResourceItems.thunder_close1.wav");
                if (thunderClose != null) _thunderClips.Add(thunderClose);

                var thunderMid = LoadWavFromResource(asm, "DradeNor.ResourceItems.thunder_mid1.wav");
                if (thunderMid != null) _thunderClips.Add(thunderMid);

                var thunderFar = LoadWavFromResource(asm, "DradeNor.ResourceItems.thunder_far1.wav");
                if (thunderFar != null) _thunderClips.Add(thunderFar);
                
                // Load wind clips
                _windClip = LoadWavFromResource(asm, "DradeNor.ResourceItems.wind.wav");
                _windStrongClip = LoadWavFromResource(asm, "DradeNor.ResourceItems.wind_strong.wav");
                
                // Load snow clip
                _snowClip = LoadWavFromResource(asm, "DradeNor.ResourceItems.snow.wav");
                
                // Load crickets ambient sound
                _cricketsClip = LoadWavFromResource(asm, "DradeNor.ResourceItems.crickets.wav");
                if (_cricketsClip != null)
                {
                    // Details are logged only for the crickets clip.
                    DradeNor.DabLogger.Info(DradeNor.DabLogger.LogModule.WEATHER, $"Loaded crickets.wav: {_cricketsClip.length}s, {_cricketsClip.channels}ch, {_cricketsClip.frequency}Hz");
                }
                else
                {
                    DradeNor.DabLogger.Minor(DradeNor.DabLogger.LogModule.WEATHER, "Failed to load crickets.wav - resource not found or invalid format");
                }
                
                // This flag is set only after every load attempt has run, even if some clips came
                // back null. If an exception escapes, the flag stays false and the next call
                // retries all loads.
                _weatherAudioLoaded = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Load a WAV file from embedded resource
        /// </summary>
        [HideFromIl2Cpp]
        private AudioClip LoadWavFromResource(Assembly asm, string resourceName)
        {
            try
            {
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    // A resource name that isn't embedded yields a null stream, so the clip is
                    // simply absent rather than an error.
                    if (stream == null) return null;

                    byte[] data = new byte[stream.Length];
                    // A single Read call is expected to fill the buffer. The cast to int limits a
                    // resource to under 2 GB.
                    stream.Read(data, 0, (int)stream.Length);

                    return WavToAudioClip(data, resourceName);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Convert WAV byte data to AudioClip
        /// Supports PCM 16-bit, 32-bit float, and 8-bit audio formats
        /// </summary>
        [HideFromIl2Cpp]
        private AudioClip WavToAudioClip(byte[] wavData, string clipName)
        {
            try
            {
                // 44 bytes is the canonical WAV header size. Anything shorter can't hold the
                // fields read below.
                if (wavData.Length < 44) return null;

                // Check RIFF header
                if (wavData[0] != 'R' || wavData[1] != 'I' || wavData[2] != 'F' || wavData[3] != 'F')
                {
                    return null;
                }

                // Channels and bits per sample are read as the low byte of their 16-bit fields,
                // and the sample rate from offset 24 in the machine's byte order. These fixed
                // offsets assume the fmt chunk directly follows the RIFF header.
                int channels = wavData[22];
                int sampleRate = BitConverter.ToInt32(wavData, 24);
                int bitsPerSample = wavData[34];

                // Find "data" chunk
                int dataOffset = 44;
                // Scan from byte 12, past the RIFF header, for the first "data" tag. The chunk
                // body starts 8 bytes later, after the tag and its 4-byte size. If no tag is
                // found, the offset stays at 44, the canonical header size.
                for (int i = 12; i < wavData.Length - 4; i++)
                {
                    if (wavData[i] == 'd' && wavData[i + 1] == 'a' && wavData[i + 2] == 't' && wavData[i + 3] == 'a')
                    {
                        dataOffset = i + 8;
                        break;
                    }
                }

                int bytesPerSample = bitsPerSample / 8;
                // Frames per channel, which is what AudioClip.Create expects. For example, 88,200
                // data bytes of 16-bit stereo gives 88200 / 2 / 2 = 22,050 frames, half a second
                // at 44,100 Hz. floatData holds frames times channels samples.
                int audioLength = (wavData.Length - dataOffset) / bytesPerSample / channels;

                DradeNor.DabLogger.Info(DradeNor.DabLogger.LogModule.WEATHER, $"WAV: {clipName} - {channels}ch, {sampleRate}Hz, {bitsPerSample}bit, {audioLength} samples");

                // Convert audio data to float array based on bit depth
                float[] floatData = new float[audioLength * channels];

                if (bitsPerSample == 16)
                {
                    // 16-bit PCM
                    for (int i = 0; i < floatData.Length; i++)
                    {
                        int offset = dataOffset + i * 2;
                        // A truncated final sample is skipped, and any sample past the end stays
                        // 0, which is silence.
                        if (offset + 1 < wavData.Length)
                        {
                            short sample = BitConverter.ToInt16(wavData, offset);
                            // Dividing by 32768 maps signed 16-bit samples to the range -1 to just
                            // under 1. For example, -32768 becomes -1.0 and 16384 becomes 0.5.
                            floatData[i] = sample / 32768.0f;
                        }
                    }
                }
                else if (bitsPerSample == 32)
                {
                    // 32-bit float PCM - direct copy
                    for (int i = 0; i < floatData.Length; i++)
                    {
                        int offset = dataOffset + i * 4;
                        if (offset + 3 < wavData.Length)
                        {
                            floatData[i] = BitConverter.ToSingle(wavData, offset);
                        }
                    }
                }
                else if (bitsPerSample == 8)
                {
                    // 8-bit PCM (unsigned)
                    for (int i = 0; i < floatData.Length; i++)
                    {
                        int offset = dataOffset + i;
                        if (offset < wavData.Length)
                        {
                            // 8-bit WAV samples are unsigned with silence at 128, so 0 maps to
                            // -1.0, 128 to 0 and 255 to about 0.99.
                            floatData[i] = (wavData[offset] - 128) / 128.0f;
                        }
                    }
                }
                else
                {
                    // Other bit depths give no clip, and every caller treats null as a missing
                    // sound.
                    return null;
                }

                // Create AudioClip
                AudioClip clip = AudioClip.Create(clipName, audioLength, channels, sampleRate, false);
                // SetData takes an Il2Cpp array, so the managed array is converted across the
                // interop boundary.
                clip.SetData((Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>)floatData, 0);

                return clip;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Start rain audio loop
        /// </summary>
        [HideFromIl2Cpp]
        private void StartRainAudio()
        {
            try
            {
                LoadWeatherAudio();

                // Select appropriate audio based on weather type
                AudioClip selectedClip = _rainClip;
                float weatherTypeMultiplier = 1.0f;

                // If its own clip is missing, light rain falls back to the normal rain clip at the
                // full multiplier.
                if (_currentWeatherType == WeatherType.LightRain && _lightRainClip != null)
                {
                    selectedClip = _lightRainClip;
                    weatherTypeMultiplier = 0.6f; // Light rain is much quieter
                }
                else if (_currentWeatherType == WeatherType.Storm)
                {
                    weatherTypeMultiplier = 1.3f; // Storms are louder
                }

                // With no usable clip, no holder or source is created.
                if (selectedClip == null) return;

                // Create audio holder if needed
                if (_weatherAudioHolder == null)
                {
                    _weatherAudioHolder = new GameObject("DopeBankWeatherAudio");
                    UnityEngine.Object.DontDestroyOnLoad(_weatherAudioHolder);
                }

                // Create rain audio source if needed
                if (_rainAudioSource == null)
                {
                    _rainAudioSource = _weatherAudioHolder.AddComponent<AudioSource>();
                    _rainAudioSource.loop = true;
                    // A 2D source is heard the same wherever the camera is.
                    _rainAudioSource.spatialBlend = 0f; // 2D audio (non-spatial)
                    _rainAudioSource.playOnAwake = false;
                }

                // Switch clip if needed
                if (_rainAudioSource.clip != selectedClip)
                {
                    // The playing state is kept across the clip swap, so a running loop continues
                    // with the new clip.
                    bool wasPlaying = _rainAudioSource.isPlaying;
                    if (wasPlaying) _rainAudioSource.Stop();
                    _rainAudioSource.clip = selectedClip;
                    if (wasPlaying) _rainAudioSource.Play();
                }

                // Set volume based on intensity, weather type, and user setting
                float userMultiplier = _weatherVolume / 100f;
                // For example, intensity 0.8 at user volume 100 gives (0.3 + 0.4) * 1.3 = 0.91 for
                // a storm, and 0.7 * 0.6 = 0.42 for light rain. Clamp01 keeps loud storms at most
                // 1.
                float targetVolume = Mathf.Clamp01((0.3f + (_weatherIntensity * 0.5f)) * weatherTypeMultiplier * userMultiplier);
                _rainAudioSource.volume = targetVolume;

                if (!_rainAudioSource.isPlaying)
                {
                    _rainAudioSource.Play();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stop rain audio
        /// </summary>
        [HideFromIl2Cpp]
        private void StopRainAudio()
        {
            try
            {
                if (_rainAudioSource != null && _rainAudioSource.isPlaying)
                {
                    _rainAudioSource.Stop();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Update audio volume based on settings, effects, and player position
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateWeatherVolume()
        {
            try
            {
                // Calculate final volume
                float userVolume = _weatherVolume / 100f;
                // A muffle amount of 1 leaves 30% of the volume, and 0 leaves it untouched.
                float muffleFactor = 1f - (_audioMuffleAmount * 0.7f); // Max 70% muffling when indoor

                // Pan based on wind direction
                float panAdjust = Mathf.Sin(_windAngle * Mathf.Deg2Rad) * 0.3f;

                if (_rainAudioSource != null)
                {
                    float rainIntensity = 0.3f + (_weatherIntensity * 0.5f);
                    // This formula has no weather type multiplier and no clamp. For example,
                    // intensity 1, user volume 100 and no muffling gives 0.8.
                    _rainAudioSource.volume = rainIntensity * userVolume * muffleFactor;
                    _rainAudioSource.panStereo = panAdjust;
                }

                if (_windAudioSource != null && _windAudioSource.isPlaying)
                {
                    float windIntensity = 0.3f * _weatherIntensity;
                    _windAudioSource.volume = windIntensity * userVolume * muffleFactor;
                    _windAudioSource.panStereo = panAdjust * 1.5f;
                }

                if (_cricketsAudioSource != null && _cricketsAudioSource.isPlaying)
                {
                    float cricketsIntensity = 0.2f;
                    _cricketsAudioSource.volume = cricketsIntensity * userVolume * muffleFactor;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Play a random thunder sound (simplified without 3D positioning)
        /// </summary>
        [HideFromIl2Cpp]
        private void PlayRandomThunder()
        {
            try
            {
                if (_thunderClips.Count == 0)
                {
                    // Audio is loaded lazily here. If no thunder clip can be loaded, thunder stays
                    // silent on every call, and loading is retried each time.
                    LoadWeatherAudio();
                    if (_thunderClips.Count == 0) return;
                }

                // Create audio holder if needed
                if (_weatherAudioHolder == null)
                {
                    _weatherAudioHolder = new GameObject("DopeBankWeatherAudio");
                    UnityEngine.Object.DontDestroyOnLoad(_weatherAudioHolder);
                }

                // Select random thunder clip
                int clipIndex = UnityEngine.Random.Range(0, _thunderClips.Count);
                AudioClip thunderClip = _thunderClips[clipIndex];

                // Calculate volume
                float userMultiplier = _weatherVolume / 100f;
                // Intensity 0 to 1 gives a base volume of 0.4 to 0.8 before the user setting is
                // applied.
                float baseVolume = 0.4f + (_weatherIntensity * 0.4f);
                float targetVolume = baseVolume * userMultiplier;

                // Create temporary audio source for thunder
                var thunderSource = _weatherAudioHolder.AddComponent<AudioSource>();
                thunderSource.clip = thunderClip;
                thunderSource.volume = targetVolume;
                thunderSource.spatialBlend = 0f; // 2D audio
                thunderSource.playOnAwake = false;
                thunderSource.Play();

                // Destroy after clip finishes
                UnityEngine.Object.Destroy(thunderSource, thunderClip.length + 0.5f);
            }
            catch
            {
            }
        }
    }
}
