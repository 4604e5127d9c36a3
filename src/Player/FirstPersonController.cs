/*
 * Reads keyboard and mouse each frame to drive a first-person body through a CharacterController.
 * The mouse turns the body about the vertical axis and tilts CameraPivot, WASD walks or runs
 * relative to facing, and a vertical speed builds up under gravity. Clicking locks and hides the
 * cursor, Escape frees it, and mouse look only works while it is locked. InputLocked stops looking
 * and moving, but gravity and falling go on, and Teleport places the body somewhere else.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Ancient.Player
{
    [RequireComponent(typeof(CharacterController))]
    public class FirstPersonController : MonoBehaviour
    {
        public float WalkSpeed = 2.6f;
        public float RunSpeed = 5.0f;
        public float LookSensitivity = 0.08f;
        public float Gravity = -18f;
        public float SpeedMultiplier = 1f;

        public Transform CameraPivot;
        public bool InputLocked;

        CharacterController _cc;
        float _yaw, _pitch, _vy;

        public bool IsMoving { get; private set; }
        public bool IsRunning { get; private set; }

        public float Yaw
        {
            get => _yaw;
            // Setting Yaw turns the body at once rather than waiting for the next Update.
            set { _yaw = value; transform.rotation = Quaternion.Euler(0f, _yaw, 0f); }
        }

        void Awake()
        {
            _cc = GetComponent<CharacterController>();
            _yaw = transform.eulerAngles.y;
        }

        public void Teleport(Vector3 pos, float yaw)
        {
            // The controller is switched off around the direct position write so that it does not
            // keep the body at its old spot.
            _cc.enabled = false;
            transform.position = pos;
            Yaw = yaw;
            _cc.enabled = true;
        }

        void Update()
        {
            var kb = Keyboard.current;
            var mouse = Mouse.current;
            if (kb == null || mouse == null)
            {
                return;
            }

            if (!InputLocked && Cursor.lockState != CursorLockMode.Locked && mouse.leftButton.wasPressedThisFrame)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            if (kb.escapeKey.wasPressedThisFrame)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            // ── Look ──
            if (!InputLocked && Cursor.lockState == CursorLockMode.Locked)
            {
                Vector2 delta = mouse.delta.ReadValue() * LookSensitivity;
                _yaw += delta.x;
                // Moving the mouse up gives a positive delta.y, so subtracting it tilts the view
                // up; the clamp stops the tilt at 80 degrees either way.
                _pitch = Mathf.Clamp(_pitch - delta.y, -80f, 80f);
            }

            // ── Move ──
            var move = Vector2.zero;
            bool run = false;
            if (!InputLocked)
            {
                if (kb.wKey.isPressed) move.y += 1;
                if (kb.sKey.isPressed) move.y -= 1;
                if (kb.dKey.isPressed) move.x += 1;
                if (kb.aKey.isPressed) move.x -= 1;
                run = kb.leftShiftKey.isPressed;
            }

            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
            if (CameraPivot)
            {
                CameraPivot.localRotation = Quaternion.Euler(_pitch, 0f, 0f);
            }

            // Holding W and D gives (1, 1), length 1.41; clamping brings it to about (0.71, 0.71),
            // so moving diagonally is no faster than moving straight.
            move = Vector2.ClampMagnitude(move, 1f);
            IsMoving = move.sqrMagnitude > 0.01f;
            IsRunning = IsMoving && run;

            float speed = (IsRunning ? RunSpeed : WalkSpeed) * SpeedMultiplier;
            Vector3 dir = (transform.right * move.x + transform.forward * move.y) * speed;

            if (_cc.isGrounded && _vy < 0f)
            {
                // While grounded, a small steady downward speed keeps the controller pressed to
                // the floor instead of letting fall speed pile up over frames.
                _vy = -2f;
            }

            _vy += Gravity * Time.deltaTime;
            dir.y = _vy;
            _cc.Move(dir * Time.deltaTime);
        }
    }
}
