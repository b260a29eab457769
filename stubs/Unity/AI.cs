// Stand-in for UnityEngine.AI: navigation obstacles hold their settings; agents walk straight toward their destination
// at their speed (no nav mesh), once per frame with the physics step.
namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape { Capsule, Box }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
        public float carvingMoveThreshold { get; set; } = 0.1f;
        public float carvingTimeToStationary { get; set; } = 0.5f;
    }

    public class NavMeshAgent : Behaviour
    {
        private Vector3 _dest;
        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        public bool hasPath { get; private set; }
        public Vector3 velocity { get; set; }
        internal void Step(float dt)
        {
            if (!isActiveAndEnabled || !hasPath || isStopped) return;
            Vector3 to = _dest - transform.position;
            if (to.magnitude <= Mathf.Max(stoppingDistance, 1e-3f)) { velocity = Vector3.zero; return; }
            velocity = to.normalized * speed;
            transform.position += Vector3.ClampMagnitude(velocity * dt, to.magnitude);
        }
    }
}
