/*
 * Draws the local player's immediate-mode HUD each frame. The crosshair is drawn only when no GUI
 * is open and the player is not sleeping. The charge bar uses Charge() and fills left to right. At
 * full charge a separate texture appears, but only while AimingAtEnemy finds a hostile hurtbox
 * within reach. Textures are loaded lazily into static fields shared by every instance, while the
 * aim result is cached per instance for 0.1 s.
 */
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    // HUD: a mira fica fixa no centro da tela. Abaixo dela aparece a barra de carga do golpe.
    // A barra cheia só é desenhada quando o jogador está mirando num inimigo.
    public partial class SteveController
    {
        private static Texture2D bg, progress, full;
        private float aimCheckAt;
        private bool aimHit;
        private static Texture2D cross;

        private void OnGUI()
        {
            if (!body || !body.hasEffectiveAuthority || !body.isPlayerControlled || PauseManager.isPaused) return;
            if (!body.healthComponent || !body.healthComponent.alive) return;
            // Integer pixel scale of one step per 360 rows: 1080 gives 3, 720 gives 2, 360 gives
            // 1, and it never goes below 1.
            var k = Mathf.Max(1f, Mathf.Round(Screen.height / 360f));
            if (!uiOpen && !sleeping)
            { // mira fixa no centro da tela (15x15, escala inteira)
                if (!cross) cross = SteveModel.Tex("gui_crosshair.png");
                if (cross)
                {
                    GUI.color = new Color(1f, 1f, 1f, 0.9f);
                    GUI.DrawTexture(new Rect(Mathf.Round(Screen.width / 2f - 7.5f * k), Mathf.Round(Screen.height / 2f - 7.5f * k),
                                             15f * k, 15f * k), cross);
                    GUI.color = Color.white;
                }
            }
            if (!ShowIndicator || uiOpen) return;
            // Only bg is checked, so a failed bg load causes all three textures to be reloaded on
            // every frame.
            if (!bg)
            {
                bg = SteveModel.Tex("gui_attack_bg.png");
                progress = SteveModel.Tex("gui_attack_progress.png");
                full = SteveModel.Tex("gui_attack_full.png");
            }
            float c = Charge();
            if (c >= 1f)
            {
                if (full && AimingAtEnemy())
                {
                    float fw = full.width * k, fh = full.height * k; // tamanho nativo na escala inteira k
                    GUI.DrawTexture(new Rect(Screen.width / 2f - fw / 2f, Screen.height / 2f + 9f * k, fw, fh), full);
                }
                return;
            }
            if (!bg || !progress) return;
            float w = bg.width * k, h = bg.height * k;
            var r = new Rect(Screen.width / 2f - w / 2f, Screen.height / 2f + 9f * k, w, h);
            GUI.DrawTexture(r, bg);
            // Draws only the left fraction c of the progress texture with matching UVs. At c = 0.4
            // the bar shows 40% of its width without stretching.
            GUI.DrawTextureWithTexCoords(new Rect(r.x, r.y, w * c, h), progress, new Rect(0, 0, c, 1));
        }

        public bool AimingAtEnemyNow() => body && AimingAtEnemy();

        private bool AimingAtEnemy() // ray do centro (SphereCast do mesmo raio do golpe), cache 0.1s
        {
            // Raycasting at most ten times per second; between checks the last answer is reused.
            if (Time.time < aimCheckAt) return aimHit;
            aimCheckAt = Time.time + 0.1f;
            aimHit = false;
            if (!body.inputBank) return false;
            var ray = new Ray(body.inputBank.aimOrigin, body.inputBank.aimDirection);
            const float rad = 0.4f;
            // The cast reaches 3 past Reach to find hurtboxes. The hit body's core must still lie
            // within Reach + 1.5 of the player's core.
            float d = SteveAttack.Reach + 3f;
            if (Physics.SphereCast(ray, rad, out var hit, d, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                var hb = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
                // Needs a hurtbox with a living health body on another team. Allies and scenery
                // never light the full bar.
                aimHit = hb && hb.healthComponent && hb.healthComponent.body &&
                         hb.teamIndex != body.teamComponent.teamIndex &&
                         (hb.healthComponent.body.corePosition - body.corePosition).magnitude <= SteveAttack.Reach + 1.5f;
            }
            return aimHit;
        }
    }
}
