using System;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace SPCommon
{
    // Competing consumers on Redis: messages wait in the list `name`, the channel `name` wakes the consumers,
    // and each woken connection pops until the list is empty, so every message is handled by exactly one of them.
    public static class RedisMQ
    {
        public static void CompetingConsumerPublish<T>(ConnectionMultiplexer redis, string name, T message)
        {
            redis.GetDatabase().ListRightPush(name, JsonConvert.SerializeObject(message));
            redis.GetSubscriber().Publish(new RedisChannel(name, RedisChannel.PatternMode.Literal), "");
        }

        public static void CompetingConsumerSubscribe<T>(ConnectionMultiplexer redis, string name, Action<T> handler)
        {
            redis.GetSubscriber().Subscribe(new RedisChannel(name, RedisChannel.PatternMode.Literal), (channel, notice) =>
            {
                RedisValue item;
                while (!(item = redis.GetDatabase().ListLeftPop(name)).IsNull)
                {
                    handler(JsonConvert.DeserializeObject<T>(item));
                }
            });
        }
    }
}
