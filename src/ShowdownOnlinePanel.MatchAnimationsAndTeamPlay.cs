/*
 * Drives the match-time feedback of the online card panel. It runs falling confetti on a canvas
 * layer and plays sounds keyed to phase changes. It animates the three-card deal and animates
 * other players' moves, either from server action records or from differences against a saved
 * snapshot. It also animates and sends the local player's moves and keeps the arm and cancel state
 * of a team card swap. The sound, deal and remote-move checks compare the incoming game with the
 * fields written by SaveMatchSnapshot, so that snapshot has to be saved after those checks for
 * each update. The shared _matchActionAnimating flag keeps animations and sends from overlapping,
 * and each coroutine clears its own handle and flags when it finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// Spawns pieces at about 82 per second for the first 1.6 seconds, up to 110 pieces, as
        /// children of _confettiLayer. It then moves and fades every piece until all have expired
        /// or been destroyed. On finishing it clears _confettiRoutine, so StopMatchConfetti can
        /// tell whether a run is still active. With no layer it ends at once and leaves the handle
        /// as it was.
        /// </summary>
        private IEnumerator PlayMatchConfetti()
        {
            if (_confettiLayer == null)
            {
                yield break;
            }

            yield return null;
            var pieces = new List<ConfettiPiece>();
            var colors = new[]
            {
                new Color32(255, 193, 67, 255),
                new Color32(67, 224, 164, 255),
                new Color32(239, 76, 92, 255),
                new Color32(64, 144, 236, 255),
                new Color32(177, 103, 231, 255),
                new Color32(255, 255, 255, 255)
            };

            const float spawnTime = 1.60f;
            float elapsed = 0.0f;
            float spawnAccumulator = 0.0f;
            int spawned = 0;
            // Keeps running after spawning stops, for as long as any piece is still alive.
            while (elapsed < spawnTime || pieces.Count > 0)
            {
                // Unscaled time keeps confetti moving while Time.timeScale is zero. The 1 ms floor
                // makes sure elapsed time and the spawn accumulator always advance.
                float dt = Mathf.Max(0.001f, Time.unscaledDeltaTime);
                elapsed += dt;

                if (elapsed < spawnTime && spawned < 110)
                {
                    // Builds up fractional pieces. At 60 fps dt is about 0.0167, which adds about
                    // 1.37 per frame, so most frames spawn one piece and some spawn two. The 110
                    // cap is reached after about 1.34 seconds, before the 1.6 second window
                    // closes.
                    spawnAccumulator += dt * 82.0f;
                    while (spawnAccumulator >= 1.0f && spawned < 110)
                    {
                        spawnAccumulator -= 1.0f;
                        spawned++;

                        var go = new GameObject("Confetti", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                        go.transform.SetParent(_confettiLayer, false);
                        var rect = go.GetComponent<RectTransform>();
                        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                        rect.pivot = new Vector2(0.5f, 0.5f);
                        rect.sizeDelta = new Vector2(UnityEngine.Random.Range(8.0f, 18.0f), UnityEngine.Random.Range(14.0f, 30.0f));
                        // With centred anchors, half the layer size reaches its edge, and the 700
                        // by 430 floors keep the band wide on small layers. On a 1920 by 1080
                        // layer, x runs from -960 to 960 and y from 560 to 650, just above the top
                        // edge.
                        float width = Mathf.Max(700.0f, _confettiLayer.rect.width * 0.5f);
                        float height = Mathf.Max(430.0f, _confettiLayer.rect.height * 0.5f);
                        rect.anchoredPosition = new Vector2(UnityEngine.Random.Range(-width, width), height + UnityEngine.Random.Range(20.0f, 110.0f));
                        rect.localRotation = Quaternion.Euler(0.0f, 0.0f, UnityEngine.Random.Range(0.0f, 360.0f));
                        var image = go.GetComponent<Image>();
                        image.color = colors[UnityEngine.Random.Range(0, colors.Length)];
                        image.raycastTarget = false;
                        pieces.Add(new ConfettiPiece
                        {
                            Rect = rect,
                            Image = image,
                            Velocity = new Vector2(UnityEngine.Random.Range(-95.0f, 95.0f), UnityEngine.Random.Range(-430.0f, -275.0f)),
                            Spin = UnityEngine.Random.Range(-520.0f, 520.0f),
                            WobbleSpeed = UnityEngine.Random.Range(4.0f, 9.0f),
                            WobbleAmount = UnityEngine.Random.Range(16.0f, 48.0f),
                            Lifetime = UnityEngine.Random.Range(3.6f, 5.2f)
                        });
                    }
                }

                // Walks backwards so that RemoveAt does not skip the next piece.
                for (int i = pieces.Count - 1; i >= 0; i--)
                {
                    var piece = pieces[i];
                    // A piece destroyed elsewhere, for example by StopMatchConfetti clearing the
                    // layer, compares equal to null and is dropped from the list.
                    if (piece.Rect == null)
                    {
                        pieces.RemoveAt(i);
                        continue;
                    }

                    piece.Age += dt;
                    // Gravity of 42 units per second squared is added on top of the initial fall
                    // speed of 275 to 430.
                    piece.Velocity.y -= 42.0f * dt;
                    var offset = piece.Velocity * dt;
                    // A sine wobble sideways, scaled by dt, so its size does not depend on frame
                    // rate.
                    offset.x += Mathf.Sin(piece.Age * piece.WobbleSpeed) * piece.WobbleAmount * dt;
                    piece.Rect.anchoredPosition += offset;
                    piece.Rect.Rotate(0.0f, 0.0f, piece.Spin * dt);
                    // Fades over the last 28% of the lifetime. With a lifetime of 4.0, fading
                    // starts at 2.88, and at age 3.44 alpha is 1 - 0.56/1.12 = 0.5.
                    float fadeStart = piece.Lifetime * 0.72f;
                    if (piece.Age > fadeStart && piece.Image != null)
                    {
                        var color = piece.Image.color;
                        color.a = Mathf.Clamp01(1.0f - ((piece.Age - fadeStart) / Mathf.Max(0.01f, piece.Lifetime - fadeStart)));
                        piece.Image.color = color;
                    }

                    if (piece.Age >= piece.Lifetime)
                    {
                        Destroy(piece.Rect.gameObject);
                        pieces.RemoveAt(i);
                    }
                }

                yield return null;
            }

            _confettiRoutine = null;
        }
        /// <summary>
        /// Stops the confetti coroutine and destroys every child of the layer, including pieces
        /// still in flight. The stopped coroutine never reaches its own cleanup, so the handle is
        /// cleared here.
        /// </summary>
        private void StopMatchConfetti()
        {
            if (_confettiRoutine != null)
            {
                StopCoroutine(_confettiRoutine);
                _confettiRoutine = null;
            }

            if (_confettiLayer == null)
            {
                return;
            }

            for (int i = _confettiLayer.childCount - 1; i >= 0; i--)
            {
                Destroy(_confettiLayer.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Picks sounds from the new phase and the snapshot's _previousPhase. Separate per-round
        /// guard fields make each knock, round-result and match-result sound play at most once per
        /// round number when the same state arrives again.
        /// </summary>
        private void TryPlayMatchTransitionSounds(OnlineGameState game)
        {
            if (game == null)
            {
                return;
            }

            var audio = ShowdownAudioManager.EnsureExists();
            // A knock plays on entering final_turns, that is when there is no snapshot yet or the
            // previous phase was different, and only once per round.
            if (game.phase == "final_turns" && (!_hasMatchSnapshot || _previousPhase != "final_turns") && _lastKnockSoundRound != game.round_number)
            {
                _lastKnockSoundRound = game.round_number;
                audio.PlayKnock();
            }

            if (game.phase == "round_over" && _lastRoundResultSoundRound != game.round_number)
            {
                _lastRoundResultSoundRound = game.round_number;
                var userId = _account.Profile?.id;
                // Finds the local player by account user id and then finds that player's result
                // row by seat.
                var me = (game.players ?? Array.Empty<OnlineGamePlayer>()).FirstOrDefault(player => player.user_id == userId);
                var result = (game.result?.players ?? Array.Empty<OnlineResultPlayer>()).FirstOrDefault(player => me != null && player.seat == me.seat);
                // Uses 0 when there are no result rows, so the fallback below finds no winners.
                int bestScore = (game.result?.players == null || game.result.players.Length == 0) ? 0 : game.result.players.Max(player => player.score);
                var winnerSeats = game.result?.winner_seats;
                // When the server names no winners, every player with the top score wins. For
                // scores 31, 27 and 31, both seats holding 31 are winners.
                if (winnerSeats == null || winnerSeats.Length == 0)
                {
                    winnerSeats = (game.result?.players ?? Array.Empty<OnlineResultPlayer>()).Where(player => player.score == bestScore).Select(player => player.seat).ToArray();
                }

                // A winner hears the big cue on a score of 31 and the normal win cue otherwise. A
                // losing player who lost a life hears the final-life cue when one life is left.
                // Any other case, including an unknown local player, gets the plain result sound.
                if (me != null && winnerSeats != null && winnerSeats.Contains(me.seat))
                {
                    if (bestScore == 31)
                    {
                        audio.PlayBigWin31();
                    }
                    else
                    {
                        audio.PlayWonRound();
                    }
                }
                else if (result != null && result.lives_after < result.lives_before)
                {
                    if (result.lives_after == 1)
                    {
                        audio.PlayHonorFinalLife();
                    }
                    else
                    {
                        audio.PlayLifeLoss();
                    }
                }
                else
                {
                    audio.PlayRoundResult();
                }
            }

            if (game.phase == "match_over" && _lastMatchResultSoundRound != game.round_number)
            {
                _lastMatchResultSoundRound = game.round_number;
                var userId = _account.Profile?.id;
                var me = (game.players ?? Array.Empty<OnlineGamePlayer>()).FirstOrDefault(player => player.user_id == userId);
                // IsWinner may receive null when the local player is not in the list.
                if (game.IsWinner(me))
                {
                    audio.PlayWonGame();
                }
                else
                {
                    audio.PlayLostGame();
                }
            }

            // Clears the knock guard when play resumes after a round ends, so the next entry into
            // final_turns is not suppressed even if it has the same round number.
            if (game.phase == "playing" && _previousPhase == "round_over")
            {
                _lastKnockSoundRound = -1;
            }
        }

        /// <summary>
        /// Maps the one-letter suit codes C, D, H and S to names, ignoring case. Any other token is
        /// returned unchanged, and null gives an empty string.
        /// </summary>
        private static string SuitName(string token)
        {
            switch ((token ?? string.Empty).ToUpperInvariant())
            {
                case "C": return "CLUBS";
                case "D": return "DIAMONDS";
                case "H": return "HEARTS";
                case "S": return "SPADES";
                default: return token ?? string.Empty;
            }
        }

        /// <summary>
        /// Builds rich text with a red heart for each life except the last, followed by a gold H
        /// for the final life. For example, 3 gives two hearts and then H, 1 gives only H, and 0 or
        /// less gives "-".
        /// </summary>
        private static string FormatLives(int lives)
        {
            if (lives <= 0)
            {
                return "-";
            }

            if (lives == 1)
            {
                return "<color=#FFC143>H</color>";
            }

            return string.Join(" ", Enumerable.Repeat("<color=#EF4C5C>♥</color>", lives - 1)) + "  <color=#FFC143>H</color>";
        }

        /// <summary>
        /// 1 maps to A and 26 to Z. Values above 26 are shown as numbers, and ids of zero or less
        /// show "?".
        /// </summary>
        private static string TeamLabel(int teamId)
        {
            if (teamId <= 0)
            {
                return "?";
            }

            return teamId <= 26
                ? ((char)('A' + teamId - 1)).ToString()
                : teamId.ToString();
        }

        /// <summary>
        /// Starts the deal animation at most once per round number, and only in the playing phase.
        /// It sets the deal mask so the render methods show only the cards dealt so far for each
        /// seat, starting from zero. It clears the own-hand signature to force a re-render and
        /// replaces any deal coroutine that is already running.
        /// </summary>
        private void TryStartDealAnimation(OnlineGameState game)
        {
            if (game == null || game.phase != "playing" || game.round_number <= 0 || game.players == null || game.players.Length == 0 || _lastDealAnimationRound == game.round_number)
            {
                return;
            }

            // Treated as a new deal when there is no snapshot yet, when the round number changed,
            // or when the previous phase was round_over or waiting. A repeat update inside a round
            // does not deal again.
            bool isRoundTransition = !_hasMatchSnapshot || _previousRoundNumber != game.round_number || _previousPhase == "round_over" || _previousPhase == "waiting";
            if (!isRoundTransition)
            {
                return;
            }

            // The round is recorded before the coroutine starts, so a later update for the same
            // round returns early.
            _lastDealAnimationRound = game.round_number;
            _dealVisualMaskActive = true;
            _dealVisualRound = game.round_number;
            _dealShownCardsBySeat.Clear();
            foreach (var player in game.players)
            {
                _dealShownCardsBySeat[player.seat] = 0;
            }
            _lastOwnHandRenderSignature = string.Empty;
            if (_dealAnimationRoutine != null)
            {
                StopCoroutine(_dealAnimationRoutine);
            }
            _dealAnimationRoutine = StartCoroutine(AnimateRoundDeal(game));
        }

        /// <summary>
        /// Holds _matchActionAnimating for the whole deal. Cards go round-robin in seat order to
        /// players who are neither eliminated nor gone, so for seats 0, 2 and 3 the first card goes
        /// to 0, 2 and 3, then the second card the same way. After each flight the seat's shown
        /// count rises, and players and hand are re-rendered to reveal that card.
        /// </summary>
        private IEnumerator AnimateRoundDeal(OnlineGameState game)
        {
            _matchActionAnimating = true;
            RenderMatchActions(game);
            var audio = ShowdownAudioManager.EnsureExists();
            audio.PlayDeal();
            yield return new WaitForSecondsRealtime(0.28f);
            var canvas = GetComponentInParent<Canvas>();
            var players = game.players
                .Where(player => !player.eliminated && !player.left)
                .OrderBy(player => player.seat)
                .ToArray();
            for (int cardIndex = 0; cardIndex < 3; cardIndex++)
            {
                foreach (var player in players)
                {
                    // Skips seats that hold fewer cards than this pass needs or that have no
                    // on-screen target.
                    if (player.hand_count <= cardIndex || !_matchTargetsBySeat.TryGetValue(player.seat, out var target))
                    {
                        continue;
                    }
                    audio.PlayDraw();
                    yield return CardMotionAnimator.Move(canvas, _matchDeck.RectTransform, target, null, player.card_back_key, 0.23f, new Vector2(76.0f, 108.0f));
                    _dealShownCardsBySeat[player.seat] = cardIndex + 1;
                    _lastOwnHandRenderSignature = string.Empty;
                    RenderMatchPlayers(game);
                    RenderOwnHand(game);
                    yield return new WaitForSecondsRealtime(0.055f);
                }
            }
            _dealVisualMaskActive = false;
            _dealVisualRound = -1;
            _dealShownCardsBySeat.Clear();
            _lastOwnHandRenderSignature = string.Empty;
            _matchActionAnimating = false;
            _dealAnimationRoutine = null;
            // Re-renders from the latest room state, not from the game captured at the start,
            // because updates may have arrived during the deal.
            if (_room?.game != null)
            {
                RenderMatchPlayers(_room.game);
                RenderOwnHand(_room.game);
                RenderMatchActions(_room.game);
            }
        }

        /// <summary>
        /// Stops both the deal and remote-move coroutines and resets every flag they would reset
        /// themselves. A stopped coroutine never runs its ending, so without this the flags could
        /// stay set and block later animations. It also clears card flights still in motion.
        /// </summary>
        private void StopDealAnimation()
        {
            if (_dealAnimationRoutine != null)
            {
                StopCoroutine(_dealAnimationRoutine);
                _dealAnimationRoutine = null;
            }
            if (_remoteTransitionRoutine != null)
            {
                StopCoroutine(_remoteTransitionRoutine);
                _remoteTransitionRoutine = null;
            }
            _remoteTransitionAnimating = false;
            _dealVisualMaskActive = false;
            _dealVisualRound = -1;
            _dealShownCardsBySeat.Clear();
            _lastOwnHandRenderSignature = string.Empty;
            _matchActionAnimating = false;
            CardMotionAnimator.ClearAll();
        }

        /// <summary>
        /// Returns true only when it has started an animation coroutine. Server action records are
        /// used first, and the snapshot-difference guess is used only when the server sends none.
        /// It requires a snapshot from the same room, no animation already running, and a previous
        /// phase of playing or final_turns.
        /// </summary>
        private bool TryAnimateRemoteTransition(OnlineGameState game)
        {
            if (!_hasMatchSnapshot || _matchActionAnimating || _remoteTransitionAnimating || _snapshotRoomCode != _room?.code || game == null || game.players == null || !IsActiveMatchPhase(_previousPhase))
            {
                return false;
            }

            // Restarts the sequence counter when the room code changes, ignoring case, so a new
            // room's lower sequence numbers are not skipped.
            if (!string.Equals(_actionSequenceRoomCode, _room?.code, StringComparison.OrdinalIgnoreCase))
            {
                _actionSequenceRoomCode = _room?.code;
                _lastAnimatedActionSequence = 0;
            }

            var recentActions = game.recent_actions ?? Array.Empty<OnlineGameAction>();
            bool serverSendsActionRecords = game.action_seq > 0 || recentActions.Length > 0;
            var meId = _account.Profile?.id;

            // Goes through new records in sequence order and marks each as seen, skipped ones
            // included. It animates the first one it can and returns, so later records stay unseen
            // and can be taken by a later call.
            foreach (var recordedAction in recentActions
                .Where(action => action != null && action.sequence > _lastAnimatedActionSequence)
                .OrderBy(action => action.sequence))
            {
                _lastAnimatedActionSequence = recordedAction.sequence;
                var actor = game.players.FirstOrDefault(player => player.seat == recordedAction.seat);
                bool isLocalAction = actor != null && !actor.is_bot && string.Equals(actor.user_id, meId, StringComparison.Ordinal);
                // Local moves are animated by SendAnimatedAction, and knocks have no card flight,
                // so both are skipped here.
                if (isLocalAction || string.Equals(recordedAction.action, "knock", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (_matchTargetsBySeat.TryGetValue(recordedAction.seat, out var recordedTarget))
                {
                    _remoteTransitionAnimating = true;
                    _remoteTransitionRoutine = StartCoroutine(AnimateRecordedActionRoutine(recordedAction, recordedTarget));
                    return true;
                }
            }

            // When the server sends action records, the difference guess below is never used, even
            // if nothing was animated.
            if (serverSendsActionRecords)
            {
                return false;
            }

            if (!IsActiveMatchPhase(game.phase))
            {
                return false;
            }

            // A lower stock count means a draw from the stock, a changed face-up card means the
            // discard pile was used, and a new message containing "discard" forces the discard
            // flight.
            bool stockChanged = game.stock_count < _previousStockCount;
            bool discardChanged = !string.Equals(game.face_up_card, _previousFaceUpCard, StringComparison.OrdinalIgnoreCase);
            bool messageChanged = !string.Equals(game.message ?? string.Empty, _previousGameMessage ?? string.Empty, StringComparison.Ordinal);
            OnlineGamePlayer actorPlayer = null;
            if (messageChanged && !string.IsNullOrWhiteSpace(game.message))
            {
                // Guesses the actor from a new message that begins with a player's name and a
                // space. If that fails, it uses the seat whose turn it was in the snapshot.
                actorPlayer = game.players.FirstOrDefault(player => (player.name ?? string.Empty) != string.Empty && game.message.StartsWith((player.name ?? string.Empty) + " ", StringComparison.OrdinalIgnoreCase));
            }
            if (actorPlayer == null)
            {
                actorPlayer = game.players.FirstOrDefault(player => player.seat == _previousCurrentSeat);
            }
            if (actorPlayer == null || actorPlayer.eliminated)
            {
                return false;
            }

            bool forceDiscardAnimation = messageChanged && (game.message ?? string.Empty).IndexOf("discard", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!stockChanged && !discardChanged && !forceDiscardAnimation)
            {
                return false;
            }

            string meUserId = _account.Profile?.id;
            // The local human's own moves are animated when they are sent, so they are not
            // animated again here.
            if (!actorPlayer.is_bot && string.Equals(actorPlayer.user_id, meUserId, StringComparison.Ordinal))
            {
                return false;
            }

            if (!_matchTargetsBySeat.TryGetValue(actorPlayer.seat, out var target))
            {
                return false;
            }

            _remoteTransitionAnimating = true;
            _remoteTransitionRoutine = StartCoroutine(AnimateRemoteTransitionRoutine(actorPlayer, target, stockChanged, discardChanged, forceDiscardAnimation, _previousFaceUpCard, game.face_up_card));
            return true;
        }

        /// <summary>
        /// Animates one recorded move. A stock draw flies face down, a take from the discard pile
        /// flies face up, and a discard flies from the seat to the pile, which then shows the card.
        /// Unknown actions or unreadable cards get no flight but still wait and release the flags.
        /// </summary>
        private IEnumerator AnimateRecordedActionRoutine(OnlineGameAction action, RectTransform target)
        {
            _matchActionAnimating = true;
            if (_room?.game != null)
            {
                RenderMatchActions(_room.game);
            }
            yield return new WaitForSecondsRealtime(0.10f);
            var canvas = GetComponentInParent<Canvas>();
            // Without a canvas no flight can be drawn, so it releases the flags and ends without
            // refreshing.
            if (canvas == null)
            {
                _matchActionAnimating = false;
                _remoteTransitionAnimating = false;
                _remoteTransitionRoutine = null;
                yield break;
            }
            var audio = ShowdownAudioManager.EnsureExists();
            if (string.Equals(action.action, "draw_stock", StringComparison.OrdinalIgnoreCase))
            {
                audio.PlayDraw();
                yield return CardMotionAnimator.Move(canvas, _matchDeck.RectTransform, target, null, action.card_back_key, 0.34f, new Vector2(96.0f, 136.0f));
            }
            else if (string.Equals(action.action, "take_discard", StringComparison.OrdinalIgnoreCase) && OnlineCardCodec.TryParse(action.card, out var takenCard))
            {
                audio.PlayDraw();
                yield return CardMotionAnimator.Move(canvas, _matchDiscard.RectTransform, target, takenCard, null, 0.34f, new Vector2(96.0f, 136.0f));
            }
            else if (string.Equals(action.action, "discard", StringComparison.OrdinalIgnoreCase) && OnlineCardCodec.TryParse(action.card, out var discardedCard))
            {
                audio.PlayDraw();
                yield return CardMotionAnimator.Move(canvas, target, _matchDiscard.RectTransform, discardedCard, null, 0.31f, new Vector2(92.0f, 130.0f));
                _matchDiscard.ShowCard(discardedCard, false);
            }
            yield return new WaitForSecondsRealtime(0.08f);
            _matchActionAnimating = false;
            _remoteTransitionAnimating = false;
            _remoteTransitionRoutine = null;
            if (_room?.game != null)
            {
                RefreshMatch();
            }
        }
        /// <summary>
        /// Guessed move in two steps: a draw flight, then an optional discard flight. If the stock
        /// did not change and the old face-up card parses, the actor is taken to have picked up
        /// that card. For example, when the face-up card changes from one card to another with the
        /// stock unchanged, the old card flies to the seat and the new card flies back to the pile.
        /// </summary>
        private IEnumerator AnimateRemoteTransitionRoutine(OnlineGamePlayer actor, RectTransform target, bool stockChanged, bool discardChanged, bool forceDiscardAnimation, string previousFaceUp, string newFaceUp)
        {
            _matchActionAnimating = true;
            if (_room?.game != null)
            {
                RenderMatchActions(_room.game);
            }
            yield return new WaitForSecondsRealtime(0.10f);
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                _matchActionAnimating = false;
                _remoteTransitionAnimating = false;
                _remoteTransitionRoutine = null;
                yield break;
            }

            bool animateDraw = stockChanged || discardChanged || forceDiscardAnimation;
            if (animateDraw)
            {
                ShowdownAudioManager.EnsureExists().PlayDraw();
                if (!stockChanged && OnlineCardCodec.TryParse(previousFaceUp, out var drawnCard))
                {
                    yield return CardMotionAnimator.Move(canvas, _matchDiscard.RectTransform, target, drawnCard, null, 0.25f, new Vector2(92.0f, 130.0f));
                }
                else
                {
                    yield return CardMotionAnimator.Move(canvas, _matchDeck.RectTransform, target, null, actor.card_back_key, 0.25f, new Vector2(92.0f, 130.0f));
                }
                yield return new WaitForSecondsRealtime(0.08f);
            }

            // The discard flight runs only when the new face-up card parses, and the pile then
            // shows it.
            if ((discardChanged || forceDiscardAnimation) && OnlineCardCodec.TryParse(newFaceUp, out var discardedCard))
            {
                ShowdownAudioManager.EnsureExists().PlayDraw();
                yield return CardMotionAnimator.Move(canvas, target, _matchDiscard.RectTransform, discardedCard, null, 0.22f, new Vector2(86.0f, 122.0f));
                _matchDiscard.ShowCard(discardedCard, false);
            }

            _matchActionAnimating = false;
            _remoteTransitionAnimating = false;
            _remoteTransitionRoutine = null;
            if (_room?.game != null)
            {
                RefreshMatch();
            }
        }
        /// <summary>
        /// Stores the values the sound, deal and remote-move checks compare against next time. A
        /// null game keeps the previous snapshot.
        /// </summary>
        private void SaveMatchSnapshot(OnlineGameState game)
        {
            if (game == null)
            {
                return;
            }
            _hasMatchSnapshot = true;
            _snapshotRoomCode = _room?.code;
            _previousStockCount = game.stock_count;
            _previousFaceUpCard = game.face_up_card;
            _previousCurrentSeat = game.current_seat;
            _previousPhase = game.phase;
            _previousRoundNumber = game.round_number;
            _previousGameMessage = game.message ?? string.Empty;
        }

        private static bool IsActiveMatchPhase(string phase)
        {
            return phase == "playing" || phase == "final_turns";
        }

        /// <summary>
        /// Animates the local player's move first and then sends it through RoomRequestRoutine,
        /// holding _matchActionAnimating until the request finishes. Nothing runs while a request
        /// is busy, another animation is playing or there is no game. A discard flies from the
        /// clicked card, or from the hand root, to the pile. A take from the discard pile flies the
        /// current face-up card to the hand. Any other action is drawn as a face-down stock draw.
        /// </summary>
        private IEnumerator SendAnimatedAction(string action, string card = null, CardView sourceView = null)
        {
            if (_busy || _matchActionAnimating || _room == null || _room.game == null)
            {
                yield break;
            }

            _matchActionAnimating = true;
            RenderMatchActions(_room.game);

            RectTransform source;
            RectTransform target;
            Card? visibleCard = null;
            if (action == "discard")
            {
                source = sourceView != null ? sourceView.RectTransform : _matchHandRoot;
                target = _matchDiscard.RectTransform;
                if (OnlineCardCodec.TryParse(card, out var parsed))
                {
                    visibleCard = parsed;
                }
            }
            else if (action == "take_discard")
            {
                source = _matchDiscard.RectTransform;
                target = _matchHandRoot;
                if (OnlineCardCodec.TryParse(_room.game.face_up_card, out var parsed))
                {
                    visibleCard = parsed;
                }
            }
            else
            {
                source = _matchDeck.RectTransform;
                target = _matchHandRoot;
                visibleCard = null;
            }

            ShowdownAudioManager.EnsureExists().PlayDraw();
            yield return CardMotionAnimator.Move(GetComponentInParent<Canvas>(), source, target, visibleCard, ShowdownVisuals.SelectedCardBackKey);
            yield return RoomRequestRoutine(callback => _api.Action(_account.AccessToken, _room.code, action, card, callback), "ACTION SENT");

            _matchActionAnimating = false;
            if (_room?.game != null)
            {
                RefreshMatch();
            }
        }

        /// <summary>
        /// Matches on the room member id, not on the account user id used by the sound and
        /// remote-move code.
        /// </summary>
        private OnlineGamePlayer FindMatchMe(OnlineGameState game)
        {
            if (game?.players == null || _room == null)
            {
                return null;
            }

            return game.players.FirstOrDefault(player => player != null && player.member_id == _room.my_member_id);
        }

        /// <summary>
        /// Returns the local player's teammates in seat order, leaving out the local player and
        /// anyone eliminated or gone. The result is empty when the local player has no team id
        /// above zero.
        /// </summary>
        private OnlineGamePlayer[] ActiveTeamPlayTargets(OnlineGameState game)
        {
            var me = FindMatchMe(game);
            if (me == null || me.team_id <= 0 || game?.players == null)
            {
                return Array.Empty<OnlineGamePlayer>();
            }

            return game.players
                .Where(player => player != null && player.member_id != me.member_id && !player.eliminated && !player.left && player.team_id == me.team_id)
                .OrderBy(player => player.seat)
                .ToArray();
        }

        /// <summary>
        /// A second call cancels team play. Arming requires teams mode, the local player's turn in
        /// the discard stage while holding four cards, an active phase, an unused team trade, and
        /// at least one available teammate. When armed it records the round and turn seat, selects
        /// the first teammate by seat and keeps the panel hidden, because cards are chosen by
        /// clicking them. It sets the hand signature to null to force a re-render.
        /// </summary>
        private void ToggleTeamPlay()
        {
            var game = _room?.game;
            if (game == null)
            {
                return;
            }

            if (_teamPlayArmed)
            {
                CancelTeamPlay();
                SetGlobalStatus("TEAM PLAY CANCELLED");
                return;
            }

            var me = FindMatchMe(game);
            bool canArm = string.Equals(_room?.game_mode, "teams", StringComparison.OrdinalIgnoreCase)
                          && IsMyTurn(game)
                          && game.stage == "discard"
                          && (game.own_hand?.Length ?? 0) == 4
                          && IsActiveMatchPhase(game.phase)
                          && me != null
                          && !me.team_trade_used
                          && ActiveTeamPlayTargets(game).Length > 0;
            if (!canArm)
            {
                // The status names the already-used case and otherwise asks the player to draw
                // first, even when a different condition failed.
                SetGlobalStatus(me != null && me.team_trade_used ? "TEAM PLAY ALREADY USED THIS ROUND" : "DRAW OR TAKE A CARD FIRST, THEN USE TEAM PLAY");
                return;
            }

            _teamPlayArmed = true;
            _teamPlayRound = game.round_number;
            _teamPlayTurnSeat = game.current_seat;
            _teamPlaySelectedOwnCard = string.Empty;
            _teamPlaySelectedTargetCardIndex = -1;
            _teamPlayMode = "swap";
            var targets = ActiveTeamPlayTargets(game);
            _teamPlayTargetMemberId = targets.Length > 0 ? targets[0].member_id : string.Empty;
            if (_teamPlayPanel != null)
            {
                _teamPlayPanel.SetActive(false);
            }
            SetGlobalStatus("TEAM PLAY: CLICK THE TEAMMATE CARD YOU WANT");
            RefreshTeamPlayPanel(game);
            RenderMatchActions(game);
            RenderMatchPlayers(game);
            _lastOwnHandRenderSignature = null;
            RenderOwnHand(game);
        }

        /// <summary>
        /// Moves the target around the teammate list with wrap-around and clears any selected
        /// cards. With three targets, going forward from index 2 gives (2 + 1 + 3) % 3 = 0, and
        /// going back from 0 gives 2. An unknown current target counts as index 0.
        /// </summary>
        private void CycleTeamPlayTarget(int direction)
        {
            var game = _room?.game;
            var targets = ActiveTeamPlayTargets(game);
            if (!_teamPlayArmed || targets.Length == 0)
            {
                return;
            }
            int current = Array.FindIndex(targets, player => player.member_id == _teamPlayTargetMemberId);
            if (current < 0)
            {
                current = 0;
            }
            int next = (current + (direction >= 0 ? 1 : -1) + targets.Length) % targets.Length;
            _teamPlayTargetMemberId = targets[next].member_id;
            _teamPlaySelectedTargetCardIndex = -1;
            _teamPlaySelectedOwnCard = string.Empty;
            RefreshTeamPlayPanel(game);
            RenderMatchPlayers(game);
            _lastOwnHandRenderSignature = null;
            RenderOwnHand(game);
        }

        /// <summary>
        /// Acts only while team play is armed. It stores swap as the mode and refreshes the panel.
        /// </summary>
        private void SetTeamPlayMode(string mode)
        {
            if (!_teamPlayArmed)
            {
                return;
            }
            _teamPlayMode = "swap";
            RefreshTeamPlayPanel(_room?.game);
        }

        /// <summary>
        /// Returns every team-play field to its unarmed value, -1 or empty, hides the panel and
        /// forces the hand to re-render. It redraws hand, players and actions when a game is
        /// present.
        /// </summary>
        private void CancelTeamPlay()
        {
            _teamPlayArmed = false;
            _teamPlayTargetMemberId = string.Empty;
            _teamPlayMode = string.Empty;
            _teamPlaySelectedOwnCard = string.Empty;
            _teamPlaySelectedTargetCardIndex = -1;
            _teamPlayRound = -1;
            _teamPlayTurnSeat = -1;
            if (_teamPlayPanel != null)
            {
                _teamPlayPanel.SetActive(false);
            }
            _lastOwnHandRenderSignature = null;
            if (_room?.game != null)
            {
                RenderOwnHand(_room.game);
                RenderMatchPlayers(_room.game);
                RenderMatchActions(_room.game);
            }
        }
    }
}
