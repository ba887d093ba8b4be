using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace SPCommon
{
    // Competing consumers on Redis: messages wait in the list `name`, the channel `name` wakes the consumers,
    // and each woken connection pops until the list is empty, so every message is handled by exactly one of them.
    // A consumer also pops once it has subscribed, as if woken, so the messages that waited for a consumer are handled too.
    // Each pop loop runs on a thread of its own: handlers block while they call routes, and Mono's thread pool, which
    // also completes the Redis reads, grows too slowly for them, so Redis commands would time out.
    public static class RedisMQ
    {
        public static void CompetingConsumerPublish<T>(ConnectionMultiplexer redis, string name, T message)
        {
            // The message is pushed before the notice is published, so a woken consumer always
            // finds it in the list.
            redis.GetDatabase().ListRightPush(name, JsonConvert.SerializeObject(message));
            redis.GetSubscriber().Publish(new RedisChannel(name, RedisChannel.PatternMode.Literal), "");
        }

        public static void CompetingConsumerSubscribe<T>(ConnectionMultiplexer redis, string name, Action<T> handler)
        {
            Action drain = () =>
            {
                RedisValue item;
                // With RightPush on the publishing side, LeftPop hands out messages in the order
                // they were published.
                while (!(item = redis.GetDatabase().ListLeftPop(name)).IsNull)
                {
                    handler(JsonConvert.DeserializeObject<T>(item));
                }
            };
            // Each notice starts a new drain, so several can pop from one list at once. An
            // exception from the handler ends only that drain; items left in the list wait for the
            // next notice.
            Action wake = () => Task.Factory.StartNew(drain, TaskCreationOptions.LongRunning);
            redis.GetSubscriber().Subscribe(new RedisChannel(name, RedisChannel.PatternMode.Literal), (channel, notice) => wake());
            wake();
        }
    }
}
